/*
 * Builds the client printer channel of one session from three independent steps: channel init,
 * virtual channel policy and client device mapping settings. Each step has its own catch, so a
 * failure only sets LastError.
 */
using System;
using Obrotro.ICA;

namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// Client printer channel of one session: its policies and whether client printers are
    /// mapped at logon.
    /// </summary>
    internal class Printer : VirtualChannel
    {
        internal class _Policy
        {
            public int LimitBw { get; private set; }
            public int LimitBwPercent { get; private set; }
            public bool AllowRedirection { get; private set; }

            public void Load(UInt32 sessionID)
            {
                VCPoliciesAccessors vc = new VCPoliciesAccessors((int)sessionID);
                LimitBw = vc.LimitPrinterBw;
                LimitBwPercent = vc.LimitPrinterBwPercent;
                AllowRedirection = vc.AllowPrinterRedir;
            }
        }

        public _Policy Policy = new _Policy();

        public bool IsMappingAtLogon { get; private set; }

        public Printer(UInt32 sessionID)
        {
            try { Init("Printer", "CTXCPM ", null, sessionID); } catch (Exception e) { LastError = e.Message; }
            // The redirection policy decides the channel's enabled flag. If loading throws,
            // _enabled is left unchanged.
            try { Policy.Load(sessionID); _enabled = Policy.AllowRedirection; }
            catch (Exception e) { LastError = "Failed to load printer policy data: " + e.Message; }
            try
            {
                CDMSettingsAccessors cdm = new CDMSettingsAccessors((int)sessionID);
                // Inverted from the disable setting, so DisableMappingAtLogon false means mapping
                // is on. This stays false if reading the settings throws.
                IsMappingAtLogon = !cdm.ClientPrinterDisableMappingAtLogon;
            }
            catch (Exception e) { LastError = "Failed to load printer settings: " + e.Message; }
        }
    }
}
