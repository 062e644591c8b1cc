using System;
using System.Runtime.Serialization;

namespace Obrotro.Portica.Sdk
{
	/// <summary>
	/// StackControlError describes an error condition that 
	/// occurred during the execution of a StackControlClient
	/// request.
	/// 
	/// [DataContractAttribute] is used so that this type is 
	/// serializable for transport across the process boundary. 
	/// [Serializable] used to be used on all WCF objects, but 
	/// [DataContract] is now a more modern and flexible way 
	/// to specify serialization.  See Technical Note 319535: WCF, 
	/// DataContracts, and Serialization.doc for more details.
	/// 
	/// [DataMember] is used on all members that should be serialized.  
	/// This is a WCF thing, not a base .NET thing.
	/// 
	/// IExtensibleDataObject allows a new version of the object to
	/// be transported to an old version of the code and allows the object
	/// to be round-tripped.
	/// </summary>
	[DataContract]
    public class StackControlError : IExtensibleDataObject 
	{
        /// <summary>
        /// Serialized by name and underlying value. Inserting or reordering members changes the
        /// values that older clients receive.
        /// </summary>
        public enum ErrorReason
        {
            TicketValidationRequestFailed,
            LicensingRequestFailed,
            FailedToSetPolicyConfig,
            ClientEncryptionLevelTooLow,
            RedeemedPasswordProcessingError,
            FailedToEnableRemoteIcaDisplay,
            ShellLaunchFailed,
        }

		/// <summary>
		/// The constructor takes an explanation of the error 
		/// condition that occurred.
		/// </summary>
		/// <param name="error"></param>
		public StackControlError(ErrorReason error)
		{
			m_error   = error;
			// Set to an empty string rather than null, so that Message is never null when the
			// single-argument constructor is used.
			m_message = "";
		}

		/// <summary>
		/// The constructor takes an explanation of the error 
		/// condition that occurred.
		/// </summary>
		/// <param name="error"></param>
		/// <param name="message"></param>
        public StackControlError(ErrorReason error, string message)
		{
			m_error   = error;
			m_message = message;
		}
		

        [DataMember]
		public ErrorReason Error
		{
			get { return m_error; }
			set { m_error = value; }
		}


        [DataMember]
        public String Message
		{
			get { return m_message; }
			set { m_message = value; }
		}


        /// <summary>
        /// Keeps members this version does not know about, so they survive a deserialize/serialize
        /// round trip.
        /// </summary>
        public ExtensionDataObject ExtensionData
		{
			// See Technical Note 319535: WCF, DataContracts, and 
			// Serialization.doc for an explanation of this function.
            get { return m_extensionData; }
            set { m_extensionData = value; }
		}
		
		
		private ErrorReason m_error;
		private String m_message;
		private ExtensionDataObject m_extensionData;
	}
}
