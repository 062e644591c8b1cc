/*
 * Fault detail thrown by SendMessage. Reason is NoActiveIcaSession, implicitly 2, when no ICA
 * session is running, and GenericFailure, 1, when the native send call fails. ExtensionData keeps
 * unknown members across round trips.
 */
using System.Runtime.Serialization;

namespace Obrotro.Portica.Sdk
{
    [DataContract]
    public class SendMessageError : IExtensibleDataObject
    {
        public enum ErrorReason
        {
            GenericFailure = 1,
            NoActiveIcaSession,
        }

        [DataMember]
        public ErrorReason Reason
        {
            get { return myReason; }
            set { myReason = value; }
        }

        public ExtensionDataObject ExtensionData
        {
            get { return myExtensionData; }
            set { myExtensionData = value; }
        }

        private ExtensionDataObject myExtensionData;
        private ErrorReason myReason;
    }
}
