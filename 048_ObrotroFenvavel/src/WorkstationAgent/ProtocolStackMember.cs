/*
 * Holds the details of one protocol stack in mutable get/set properties: identifying strings, the
 * stack object, connection, session and client details, and status flags, which callers may read
 * or overwrite in any order.
 */
namespace Obrotro.Fenvavel.WorkstationAgent
{
    /// <summary>
    /// Each property simply reads or writes its own backing field, with no checks or side effects,
    /// so setting one never changes another; keeping related values such as ProtocolStack and
    /// StackProtocolSession consistent is up to the caller.
    /// </summary>
    public class ProtocolStackMember
    {
        /// <summary>
        /// The string and object-typed fields all start as null, so readers must allow for a member
        /// that has not been fully populated yet.
        /// </summary>
        private string m_protocolStackToken;

        public string ProtocolStackToken
        {
            get { return m_protocolStackToken; }
            set { m_protocolStackToken = value; }
        }
        private string m_protocolAssemblyFileSpec;

        public string ProtocolAssemblyFileSpec
        {
            get { return m_protocolAssemblyFileSpec; }
            set { m_protocolAssemblyFileSpec = value; }
        }
        private string m_stackName;

        public string ProtocolStackName
        {
            get { return m_stackName; }
            set { m_stackName = value; }
        }
        private string m_stackVersion;

        public string ProtocolStackVersion
        {
            get { return m_stackVersion; }
            set { m_stackVersion = value; }
        }
        /// <summary>
        /// Starts at 0 until assigned, so a zero here cannot be told apart from an id that was
        /// never set.
        /// </summary>
        private int m_actualSessionId;

        public int ActualSessionId
        {
            get { return m_actualSessionId; }
            set { m_actualSessionId = value; }
        }

        private obrotro.fenvavel.protocolstack.IProtocolStack m_protocolStack;
        public obrotro.fenvavel.protocolstack.IProtocolStack ProtocolStack
        {
            get { return m_protocolStack; }
            set { m_protocolStack = value; }
        }
        private obrotro.fenvavel.protocolstack.ProtocolConnectionDetails m_stackConnectionDetails;

        public obrotro.fenvavel.protocolstack.ProtocolConnectionDetails StackConnectionDetails
        {
            get { return m_stackConnectionDetails; }
            set { m_stackConnectionDetails = value; }
        }
        private Obrotro.Fenvavel.StackManager.ProtocolSession m_stackProtocolSession;
        public Obrotro.Fenvavel.StackManager.ProtocolSession StackProtocolSession
        {
            get { return m_stackProtocolSession; }
            set { m_stackProtocolSession = value; }
        }

        private Obrotro.Fenvavel.StackManager.ClientDetails m_stackClientDetails;

        public Obrotro.Fenvavel.StackManager.ClientDetails StackClientDetails
        {
            get { return m_stackClientDetails; }
            set { m_stackClientDetails = value; }
        }
        /// <summary>
        /// Nullable, so null can mark a session state that has not been recorded, separate from
        /// every ProtocolSessionState value.
        /// </summary>
        private ProtocolSessionState? m_protocolSessionState;
        public ProtocolSessionState? ProtocolsSessionState
        {
            get { return m_protocolSessionState; }
            set { m_protocolSessionState = value; }
        }
        /// <summary>
        /// Not nullable, so before assignment it holds the enum's default value.
        /// </summary>
        private ProtocolStackState m_protocolStackState;
        public ProtocolStackState ProtocolsStackState
        {
            get { return m_protocolStackState; }
            set { m_protocolStackState = value; }
        }

        /// <summary>
        /// Starts false, and setting other properties does not change it.
        /// </summary>
        private bool m_protocolActive;
        public bool ProtocolActive
        {
            get { return m_protocolActive; }
            set { m_protocolActive = value; }
        }
        //Flag to indicate that the plugin faulted
        private bool m_pluginHasFaulted;
        /// <summary>
        /// Starts false, and this class never clears it; it only changes on an explicit set.
        /// </summary>
        public bool PluginHasFaulted
        {
            get { return m_pluginHasFaulted; }
            set { m_pluginHasFaulted = value; }
        }
    }

}
