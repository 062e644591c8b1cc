namespace Obrotro.Fenvavel.RdpPlugIn
{
    /// <summary>
    /// Stores the user name and domain name when one is supplied.
    /// </summary>
    class retainedUserInfo
    {
        private string m_userName;
        private string m_domainName;

       /// <summary>
        /// This is the constructor for this class. It sets the member variables with the retained
        /// values for the user name and domain name.
        /// </summary>
        public retainedUserInfo( string callersUserName, string callersDomainName)
        {
            // No null or empty check is made; either argument is stored as given, so a null user
            // or domain name is returned unchanged by the properties.
            m_domainName = callersDomainName;
            m_userName = callersUserName;
        }

        /// <summary>
        /// The setters let callers replace either value after construction.
        /// </summary>
        public string DomainName
        {
            get { return m_domainName; }
            set { m_domainName = value; }
        }

        public string UserName
        {
            get { return m_userName; }
            set { m_userName = value; }
        }
    }
}
