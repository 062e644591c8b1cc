/*
 * Builds the TWAIN channel of one session from channel init followed by graphics policies. Each
 * step is in its own try block, so either can fail without stopping the other.
 */
using System;
using Obrotro.ICA;

namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// TWAIN (scanner) channel of one session with its graphics policies.
    /// </summary>
    internal class Scanner : VirtualChannel
    {
        internal class _Policy
        {
            public string TWAINCompressionLevel { get; private set; }
            public bool TWAINRedirectionEnable { get; private set; }

            public void Load(UInt32 sessionID)
            {
                GraphicsPoliciesAccessors accessors = new GraphicsPoliciesAccessors((int)sessionID);
                // The compression level is kept in its text form, whatever type the accessor
                // returns.
                TWAINCompressionLevel = accessors.TWAINCompressionLevel.ToString();
                TWAINRedirectionEnable = accessors.TWAINRedirectionEnable;
            }
        }

        public _Policy Policy = new _Policy();

        public Scanner(UInt32 sessionID)
        {
            try { Init("TWAIN", "CTXTWI ", null, sessionID); } catch (Exception e) { LastError = e.Message; }
            // _enabled follows TWAINRedirectionEnable only when the policy load succeeds.
            try { Policy.Load(sessionID); _enabled = Policy.TWAINRedirectionEnable; }
            catch (Exception e) { LastError = "Failed to load scanner policy data: " + e.Message; }
        }
    }
}
