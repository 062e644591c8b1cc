using System.Runtime.Serialization;

namespace Obrotro.Portica.Sdk
{
    /// <summary>
    /// Contains the result of a licensing check
    /// </summary>
    [DataContract]
    public class LicensingResult : IExtensibleDataObject
    {
        #region Public members

        /// <summary>
        /// Returns true if the current ICA connection is licensed
        /// </summary>
        [DataMember]
        public bool IsLicensed
        {
            get
            {
                return m_bIsLicensed;
            }

            set
            {
                m_bIsLicensed = value;
            }
        }

        #endregion

        #region IExtensibleDataObject Members

        /// <summary>
        /// Gets/Sets the extended data for this object, used for forwards-compatibility support.
        /// </summary>
        public ExtensionDataObject ExtensionData
        {
            get
            {
                return m_extensionData;
            }
            set
            {
                m_extensionData = value;
            }
        }

        #endregion

        #region Private members

        private ExtensionDataObject m_extensionData;
        /// <summary>
        /// Defaults to false, so a result whose IsLicensed was never set reads as not licensed.
        /// </summary>
        private bool m_bIsLicensed;

        #endregion
    }
}
