/*
 * A serializable pair of strings, a type and a payload, exchanged as a data contract. The
 * constructor stores both exactly as given with no checks, so either may be null or empty.
 * ExtensionData keeps members that this contract does not know.
 */
using System.Runtime.Serialization;

namespace Obrotro.Portica.Sdk
{
    [DataContract]
    public class Ticket : IExtensibleDataObject
    {

        public Ticket(string ticketType, string ticket)
        {
            m_ticketType = ticketType;
            m_ticket = ticket;
        }

        [DataMember]
        public string TicketType
        {
            get { return m_ticketType; }
            set { m_ticketType = value; }
        }

        [DataMember]
        public string TicketPayload
        {
            get { return m_ticket; }
            set { m_ticket = value; }
        }

        public ExtensionDataObject ExtensionData
        {
            get { return m_extensionData; }
            set { m_extensionData = value; }
        }

        private string m_ticketType;
        private string m_ticket;
        private ExtensionDataObject m_extensionData;

    }
}
