/*
 * Publishes a single WMI instance whose read-only probes report three compression and flow-control
 * flags taken from a BranchRepeater object. The bound constructor creates that object only when
 * the current session type is xd. If the type differs or construction throws, the reference stays
 * null, every probe returns false, and the reason is kept in _lastError.
 */
using System;
using Obrotro.HDX.WMI.Provider.VC;
using System.Management.Instrumentation;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    /// <summary>
    /// BranchRepeater class
    /// </summary>
    [ManagementEntity(Name = "Obrotro_BranchRepeater", Singleton = true)]
    class Obrotro_BranchRepeater : Obrotro_Provider
    {
        #region Constructors and Lifetime Management

        /// <summary>
        /// Constructor
        /// </summary>
        [ManagementBind]
        public Obrotro_BranchRepeater()
        {
            try
            {
                // Evaluated once, at bind time. The probes never look at _supported again; they
                // only test _repeater for null.
                _supported = ( (Session.Instance.CurrentSessionType == SessionType.xd) );
                if (!_supported)
                {
                    _lastError = "This class is not supported in this product";
                }
                else
                {
                    _repeater = new BranchRepeater(_sessionID);
                    // Copies the repeater's own error text, so a repeater that was created but
                    // reported a problem still surfaces it.
                    _lastError = _repeater.LastError;
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from Session.Instance, is caught and kept as text,
                // so the constructor itself never throws.
                _lastError = e.Message;
            }
        }
        #endregion

        #region Probes

        /// <summary>
        /// Null when the product is unsupported or construction failed; the three probes share this
        /// guard and default to false.
        /// </summary>
        private BranchRepeater _repeater = null ;

        /// <summary>
        /// Indicates whether compression is disabled
        /// </summary>
        [ManagementProbe]
        public bool Component_CompressionDisabled
        {
            get { return _repeater != null ? _repeater.Component.CompressionDisabled : false; }
        }


        /// <summary>
        /// indicates whether printer compression is disabled
        /// </summary>
        [ManagementProbe]
        public bool Component_PrinterCompressionDisabled
        {
            get { return _repeater != null ? _repeater.Component.PrinterCompressionDisabled : false; }
        }


        /// <summary>
        /// indicates whether WAN scaler flow control is enabled
        /// </summary>
        [ManagementProbe]
        public bool Component_WanScalerFlowControlEnabled
        {
            get { return _repeater != null ? _repeater.Component.WanScalerFlowControlEnabled : false; }
        }

        #endregion
    }
}
