using System;
using System.Linq;
using System.Xml;
using System.ServiceModel;
using System.Runtime.Serialization;

namespace Obrotro.Fenvavel.StackManager
{
    /// <summary>
    /// These are off protocol items and are not shipped and are used to capture the ProtocolSession.Id and ProtocolSession.LogonSessionId
    /// from the native API OpenProtocolConnection      
    /// </summary>

    [DataContract(Namespace = Constants.PROTOCOL_NAMESPACE)]
    public class ProtocolSession : IExtensibleDataObject
    {
        /// <summary>
        /// Field to support IExtensibleDataObject
        /// This is required by WCF to support adding new fields to code but still have old code work
        /// </summary>
        private ExtensionDataObject extData;

        /// <summary>
        /// Holds members this version does not know, so they survive a read-modify-send round trip.
        /// </summary>
        public ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extData;
            }

            set
            {
                this.extData = value;
            }
        }

        [DataMember]
        public string Id
        {
            get
            {
                return this.m_Id;
            }

            set
            {
                this.m_Id = value;
            }
        }

        /// <summary>
        /// Value type, so when it is not set it serializes as 0 rather than being absent.
        /// </summary>
        [DataMember]
        public int LogonSessionId
        {
            get
            {
                return this.m_LogonSessionId;
            }

            set
            {
                this.m_LogonSessionId = value;
            }
        }

        [DataMember]
        public string User
        {
            get
            {
                return this.m_User;
            }

            set
            {
                this.m_User = value;
            }
        }

        [DataMember]
        public string State
        {
            get
            {
                return this.m_State;
            }

            set
            {
                this.m_State = value;
            }
        }

        /// <summary>
        /// When never assigned this is DateTime.MinValue, which is still sent, since DataMember
        /// emits defaults.
        /// </summary>
        [DataMember]
        public DateTime StartTime
        {
            get
            {
                return this.m_StartTime;
            }

            set
            {
                this.m_StartTime = value;
            }
        }

        /// <summary>
        /// Same default rule as StartTime: an unset value goes out as DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime IdleTime
        {
            get
            {
                return this.m_IdleTime;
            }

            set
            {
                this.m_IdleTime = value;
            }
        }

        [DataMember]
        public string ClientHardwareID
        {
            get
            {
                return this.m_ClientHardwareID;
            }

            set
            {
                this.m_ClientHardwareID = value;
            }
        }

        [DataMember]
        public string ClientIP
        {
            get
            {
                return this.m_ClientIP;
            }

            set
            {
                this.m_ClientIP = value;
            }
        }

        [DataMember]
        public string ClientName
        {
            get
            {
                return this.m_ClientName;
            }

            set
            {
                this.m_ClientName = value;
            }
        }

        [DataMember]
        public string WorkstationName
        {
            get
            {
                return this.m_WorkstationName;
            }

            set
            {
                this.m_WorkstationName = value;
            }
        }

        [DataMember]
        public string SessionSecurity
        {
            get
            {
                return this.m_SessionSecurity;
            }

            set
            {
                this.m_SessionSecurity = value;
            }
        }
        
        /// <summary>
        /// Backing fields are private; the DataMember properties above define what goes on the
        /// wire.
        /// </summary>
        private String m_Id;
        private Int32 m_LogonSessionId;
        private String m_User;
        private String m_State;
        private DateTime m_StartTime;
        private DateTime m_IdleTime;
        private String m_ClientHardwareID;
        private String m_ClientIP;
        private String m_ClientName;
        private String m_WorkstationName;
        private String m_SessionSecurity;
    }

    /// <summary>
    /// These are off protocol items and are not shipped and are used to return the Domain, Username and Password as stored in the sret     
    /// </summary>
    [DataContract(Namespace = Constants.PROTOCOL_NAMESPACE)]
    public class ProtocolCredentials : IExtensibleDataObject
    {
        /// <summary>
        /// Field to support IExtensibleDataObject
        /// This is required by WCF to support adding new fields to code but still have old code work
        /// </summary>
        private ExtensionDataObject extData;

        /// <summary>
        /// Keeps unknown members from newer peers so they are not dropped when the object is sent
        /// back.
        /// </summary>
        public ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extData;
            }

            set
            {
                this.extData = value;
            }
        }

        [DataMember]
        public string Domain
        {
            get
            {
                return this.DomainField;
            }

            set
            {
                this.DomainField = value;
            }
        }

        [DataMember]
        public string Name
        {
            get
            {
                return this.NameField;
            }

            set
            {
                this.NameField = value;
            }
        }

        /// <summary>
        /// EmitDefaultValue is false, so a null Password is left out of the message entirely rather
        /// than sent as nil; the receiver then sees null.
        /// </summary>
        [DataMember(EmitDefaultValue=false)]
        public string Password
        {
            get
            {
                return this.PasswordField;
            }

            set
            {
                this.PasswordField = value;
            }
        }

        /// <summary>
        /// All start null, so an unset Domain or Name is sent as nil while an unset Password is
        /// omitted.
        /// </summary>
        private String DomainField = null;
        private String NameField = null;
        private String PasswordField = null;
    }

    /// <summary>
    /// These are off protocol items and are not shipped and are used to return the result of a Validate operation    
    /// </summary>
    [DataContract(Namespace = Constants.PROTOCOL_NAMESPACE)]
    public class ValidationResult : IExtensibleDataObject
    {
        /// <summary>
        /// Field to support IExtensibleDataObject
        /// This is required by WCF to support adding new fields to code but still have old code work
        /// </summary>
        private ExtensionDataObject m_ExtensionData;

        /// <summary>
        /// Preserves members added by newer peers across deserialize and reserialize.
        /// </summary>
        public ExtensionDataObject ExtensionData
        {
            get
            {
                return this.m_ExtensionData;
            }

            set
            {
                this.m_ExtensionData = value;
            }
        }

        /// <summary>
        /// May be null; the initializer below leaves it unset until the service fills it.
        /// </summary>
        [DataMember]
        public ProtocolCredentials Credentials
        {
            get
            {
                return this.m_Credentials;
            }

            set
            {
                this.m_Credentials = value;
            }
        }

        /// <summary>
        /// Carried as a raw XML element, so its content travels unchanged inside the message rather
        /// than being mapped to typed members.
        /// </summary>
        [DataMember]
        public XmlElement Settings
        {
            get
            {
                return this.m_Settings;
            }

            set
            {
                m_Settings = value;
            }
        }

        [DataMember]
        public String ValidateResult
        {
            get
            {
                return this.m_ValidateResult;
            }

            set
            {
                m_ValidateResult = value;
            }
        }

        /// <summary>
        /// Each defaults to null, so a result built without assignments serializes three nil
        /// members.
        /// </summary>
        private ProtocolCredentials m_Credentials = null;
        private XmlElement m_Settings = null;
        private String m_ValidateResult = null;
    }

    /// <summary>
    /// These are off protocol items and are not shipped and are used to the details the protocol stack knows about the connection
    /// As a general rule, whatever the protocol stack sends to the vda  is parsed by the vda and some or all of that data is then 
    /// sent to the c2 web service
    /// </summary>
    [DataContract(Namespace = Constants.PROTOCOL_NAMESPACE)]
    public class ClientDetails : IExtensibleDataObject, IEquatable<ClientDetails>
    {
        /// <summary>
        /// Field to support IExtensibleDataObject
        /// This is required by WCF to support adding new fields to code but still have old code work
        /// </summary>
        private ExtensionDataObject m_ExtensionData;

        /// <summary>
        /// Round-trips unknown members; it takes no part in equality or hashing.
        /// </summary>
        public ExtensionDataObject ExtensionData
        {
            get
            {
                return this.m_ExtensionData;
            }

            set
            {
                this.m_ExtensionData = value;
            }
        }


        /// <summary>
        /// Determines whether ClientDetails are equal to another ClientDetails.
        /// </summary>
        /// <param name="callersClientDetails"></param>
        /// <returns>
        /// True iif the two ClientDetails are equal
        /// </returns>
        public Boolean Equals(ClientDetails callersClientDetails)
        {
            // A null argument is never equal, even though == treats two nulls as equal.
            if (Object.ReferenceEquals(callersClientDetails, null))
            {
                return false;
            }

            // Defers to the overloaded operator so both Equals overloads and == share one rule.
            return this == callersClientDetails;
        }

        /// <summary>
        /// Determines whether an object is equal to the ClientDetails.
        /// </summary>
        /// <param name="callersObject"></param>
        /// <returns>
        /// True iif the two ClientDetails are equal
        /// </returns>
        public override Boolean Equals(Object callersObject)
        {
            // Null or a non-ClientDetails object is never equal to this instance.
            if (Object.ReferenceEquals(callersObject, null))
            {
                return false;
            }

            // The as-cast yields null for other types, which the check below turns into false.
            ClientDetails refCompare = callersObject as ClientDetails;

            if (Object.ReferenceEquals(refCompare, null))
            {
                return false;
            }
            else
            {
                // Uses the overloaded ==, so equality is by field values, not identity.
                return this == refCompare;
            }
        }

        /// <summary>
        /// Determines whether one Client Details is equal to another.
        /// </summary>
        /// <param name="aClientDetails"></param>
        /// <param name="bClientDetails"></param>
        /// <returns>
        /// True iif the two ClientDetails are equal
        /// </returns>
        public static bool operator ==(ClientDetails aClientDetails, ClientDetails bClientDetails)
        {
            // ReferenceEquals is used instead of == so this operator does not call itself; it also
            // makes two nulls equal.
            if (Object.ReferenceEquals(aClientDetails, bClientDetails))
            {
                return true;
            }

            // Exactly one side is null here, since the both-null case returned above.
            if (Object.ReferenceEquals(aClientDetails, null) || (Object.ReferenceEquals(bClientDetails, null)))
            {
                return false;
            }

            // All ten fields must match with ordinal string comparison, including Password and
            // Ticket; a field added later must be added here too or such objects compare equal
            // when they differ.
            if ((aClientDetails.ClientAddress == bClientDetails.ClientAddress) &&
                (aClientDetails.ClientHardwareID == bClientDetails.ClientHardwareID) &&
                (aClientDetails.ClientName == bClientDetails.ClientName) &&
                (aClientDetails.Domain == bClientDetails.Domain) &&
                (aClientDetails.IPAddress == bClientDetails.IPAddress) &&
                (aClientDetails.LaunchRef == bClientDetails.LaunchRef) &&
                (aClientDetails.Password == bClientDetails.Password) &&
                (aClientDetails.Ticket == bClientDetails.Ticket) &&
                (aClientDetails.TicketType == bClientDetails.TicketType) &&
                (aClientDetails.Username == bClientDetails.Username))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines whether one Client Details is not equal to another.
        /// </summary>
        /// <param name="aClientDetails"></param>
        /// <param name="bClientDetails"></param>
        /// <returns>
        /// True iif the two ClientDetails are not equal
        /// </returns>
        public static bool operator !=(ClientDetails aClientDetails, ClientDetails bClientDetails)
        {
            // Defined as the exact negation of == so the two operators can never disagree.
            return !(aClientDetails == bClientDetails);
        }

        /// <returns>
        /// The hash of the ClientDetails.
        /// </returns>
        public override int GetHashCode()
        {
            // Hashes only IPAddress. That is consistent with ==, because equal objects always
            // share IPAddress. Objects from the same address all fall in one hash bucket. A null
            // address hashes to 0.
            return m_IPAddress == null ? 0 : m_IPAddress.GetHashCode();
        }

        /// <summary>
        /// Field to hold the user name of the client
        /// </summary>
        [DataMember]
        public string Username
        {
            get
            {
                return this.m_Username;
            }

            set
            {
                this.m_Username = value;
            }
        }

        /// <summary>
        /// Field to hold the password of the client
        /// </summary>
        [DataMember]
        public string Password
        {
            get
            {
                return this.m_Password;
            }

            set
            {
                this.m_Password = value;
            }
        }

        /// <summary>
        /// The domain name for the client to be validated against
        /// </summary>
        [DataMember]
        public string Domain
        {
            get
            {
                return this.m_Domain;
            }

            set
            {
                this.m_Domain = value;
            }
        }

        /// <summary>
        /// Field to hold the ticket that represents the client and session to the LRS
        /// </summary>
        [DataMember]
        public string Ticket
        {
            get
            {
                return this.m_Ticket;
            }

            set
            {
                this.m_Ticket = value;
            }
        }

        /// <summary>
        /// Field to hold the ticket type as defined in the ticketType enumeration from cwa_ticketing.h
        /// The value here should correspond to a JSOP_LAUNCH_TICKETING_TYPE defined in crecommon.c/ticketTypeToString
        /// Currently only Semi-Blind (1), Fully Blind (3) and Fully Blind with Shadowing Lockdown (4) are valid ticket
        /// types for this message.
        /// </summary>
        [DataMember]
        public string TicketType
        {
            get
            {
                return this.m_TicketType;
            }

            set
            {
                this.m_TicketType = value;
            }
        }

        /// <summary>
        /// The ticket for the client as validated by LRS
        /// </summary>
        [DataMember]
        public string LaunchRef
        {
            get
            {
                return this.m_LaunchRef;
            }

            set
            {
                this.m_LaunchRef = value;
            }
        }

        /// <summary>
        /// The sender's network IP address as determined or known by the HT Web Service. This address is used (firstly) to obtain and return a launch.ica file
        /// with the correct Fetax element, it is then held (secondly) in a session context, and used to ensure that all subsequent launch.ica file requests
        /// for a connection reference coming from the same IP address.
        /// </summary>
        [DataMember]
        public string IPAddress
        {
            get
            {
                return this.m_IPAddress;
            }

            set
            {
                this.m_IPAddress = value;
            }
        }

        /// <summary>
        /// Network address of the client or thin device hosting the client, as reported
        /// </summary>
        [DataMember]
        public string ClientAddress
        {
            get
            {
                return this.m_ClientAddress;
            }

            set
            {
                this.m_ClientAddress = value;
            }
        }

        /// <summary>
        /// The HardwareID of the client as reported by the client
        /// </summary>
        [DataMember]
        public string ClientHardwareID
        {
            get
            {
                return this.m_ClientHardwareID;
            }

            set
            {
                this.m_ClientHardwareID = value;
            }
        }

        /// <summary>
        /// The name of the client as reported
        /// </summary>
        [DataMember]
        public string ClientName
        {
            get
            {
                return this.m_ClientName;
            }

            set
            {
                this.m_ClientName = value;
            }
        }

        private string m_Username;
        private string m_Password;
        private string m_Domain;
        private string m_Ticket;
        private string m_TicketType;
        private string m_LaunchRef;
        private string m_IPAddress;
        private string m_ClientAddress;
        private string m_ClientHardwareID;
        private string m_ClientName;
    }

    /// <summary>
    /// These are off protocol items and are not shipped and are used to wrap the DataContract Exception
    /// in a WCF FaultException
    /// </summary>
    [DataContract(Namespace = Constants.PROTOCOL_NAMESPACE)]
    public class StackManagerFault : IExtensibleDataObject
    {
        /// <summary>
        /// Field to support IExtensibleDataObject
        /// This is required by WCF to support adding new fields to code but still have old code work
        /// </summary>
        private ExtensionDataObject m_extData;

        /// <summary>
        /// Keeps members from newer senders when a fault is relayed.
        /// </summary>
        public ExtensionDataObject ExtensionData
        {
            get
            {
                return this.m_extData;
            }

            set
            {
                this.m_extData = value;
            }
        }

        /// <summary>
        /// Reason, Message and ExceptionType are plain strings, so the fault carries no exception
        /// object, only its text.
        /// </summary>
        [DataMember]
        public string Reason
        {
            get
            {
                return this.m_reason;
            }

            set
            {
                this.m_reason = value;
            }
        }

        [DataMember]
        public string Message
        {
            get
            {
                return this.m_message;
            }

            set
            {
                this.m_message = value;
            }
        }

        [DataMember]
        public string ExceptionType
        {
            get
            {
                return this.m_exceptionType;
            }

            set
            {
                this.m_exceptionType = value;
            }
        }
        
        /// <summary>
        /// Unassigned fields serialize as nil, because EmitDefaultValue is left at its default.
        /// </summary>
        String m_reason;
        String m_message;
        String m_exceptionType;
    }
}
