using obrotro.fenvavel.protocolstack;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    ///<summary>
    /// This class is used to send information to the HostProcessController regarding what operstion
    /// a particular brokered or direct session is performing along with the session id so that 
    /// the receiving thread can understand which session the even is for.  This is used by the
    /// receiving thread to determine whether or not it should resync with the data sink service.
    ///</summary>
    public class stackContollerChangeNotfication
    {
        ///<summary>
        /// The operation field.
        ///</summary>
        public stackOperations stackOperation;
        ///<summary>
        /// The session field.
        ///</summary>
        public string sessionId;

        ///<summary>
        /// Builds a stackContollerChangeNotification object. This just populates that object with the
        /// information so that it can be sent outside the process.
        ///</summary>
        public stackContollerChangeNotfication(stackOperations callersStackOperation, string callersSessionId)
        {
            this.stackOperation = callersStackOperation;
            this.sessionId = callersSessionId;
        }
    }
}
