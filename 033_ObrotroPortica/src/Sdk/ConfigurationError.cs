using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obrotro.Portica.Sdk
{
    /// <summary>
    /// Origin of the error - a processing error on the broker, a validation error by the schema or a semantic error
    /// discovered by the validation process (e.g. missing values for a feature that has to have a value when enabled)
    /// </summary>
    [DataContract]
    public class ConfigurationError : IExtensibleDataObject
    {
        /// <summary>
        /// List the various error reasons across system and custom configurations available at the broker
        /// </summary>
        public enum ErrorReason
        {
            /// <summary>
            /// Values are numbered implicitly from zero, so inserting or reordering members changes
            /// the numbers of existing ones; add new reasons at the end.
            /// </summary>
            InternalError,
            InvalidArguments,
            SchemaValidationFailed,
            UpdateTrumpedAndDiscarded
        };

        private ErrorReason                     m_reason;
        private string                          m_description;
        private ExtensionDataObject             m_extensionData;

        /// <summary>
        /// Constructor for COnfigurationError class
        /// </summary>
        /// <param name="reason">Error Reason</param>
        public ConfigurationError(ErrorReason reason)
        {
            m_reason = reason;
            // Uses an empty string rather than null so readers of Description need no null check
            // after this constructor.
            m_description = "";
        }

        /// <summary>
        /// Constructor for COnfigurationError class
        /// </summary>
        /// <param name="reason">Error Reason</param>
        /// <param name="description">Description of the error</param>
        public ConfigurationError(ErrorReason reason, string description)
        {
            m_reason = reason;
            // No null check here, so Description can be null when a null description is passed or
            // set.
            m_description = description;
        }

        /// <summary>
        /// Error Reason
        /// </summary>
        [DataMember]
        public ErrorReason Reason
        {
            get { return m_reason; }
            set { m_reason = value; }
        }

        /// <summary>
        /// Description of the error (provided by the broker)
        /// if applicable
        /// </summary>
        [DataMember]
        public string Description
        {
            get { return m_description; }
            set { m_description = value; }
        }

        /// <summary>
        /// Provides a means to pack the object as much as possible without breaking backward compatibility.
        /// </summary>
        public ExtensionDataObject ExtensionData
        {
            // Keeps unknown members from a newer contract version across a round trip.
            get { return m_extensionData; }
            set { m_extensionData = value; }
        }
    };

}
