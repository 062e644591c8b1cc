/*
 * Holds a domain and user name pair and lazily resolves that account's security identifier string
 * through NTAccount translation, caching the result after the first success. Both fields are set
 * only by the two-argument constructor; the parameterless one leaves them null, so reading Sid
 * then just logs and returns null.
 */
using System;
using System.Globalization;
using System.Security.Principal;
using Obrotro.Fenvavel.FenvavelController.DynamicDataStore;
using Obrotro.Fenvavel.DorraZo;
using Obrotro.Fenvavel.Protocol;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    public class WorkerSessionUser
    {
        private string m_domain;
        private string m_userName;
        private string m_sid;

        public WorkerSessionUser()
        {
        }

        public WorkerSessionUser(string domain, string userName)
        {
            m_domain = domain;
            m_userName = userName;
        }

        public string Domain
        {
            get { return m_domain; }
        }

        public string UserName
        {
            get { return m_userName; }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "If we failed to resolve the sid of the user, just log it")]
        public string Sid 
        {
            get 
            {
                // An empty cached value triggers a new lookup on every read, so a failed
                // resolution is retried next time rather than remembered.
                if(string.IsNullOrEmpty(m_sid))
                {
                    try
                    {
                        // If we don't have a userName and/or domain, we can't resolve the sid, otherwise continue
                        if(string.IsNullOrEmpty(m_domain) || string.IsNullOrEmpty(m_userName))
                            Log.TraceMsg("WorkerSessionUser:Sid - domain '{0}' or user '{1}' is null or empty - can't find SID value", m_domain ?? "<Null>", m_userName ?? "<Null>");
                        else
                        {
                            NTAccount account = new NTAccount(m_domain, m_userName);
                            // Translate throws when the account can't be mapped; the catch below
                            // logs that and the getter returns null.
                            SecurityIdentifier id = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
                            m_sid = id.Value;
                        }

                    }
                    catch(Exception ex)
                    {
                        Log.TraceMsg("Error when resolving Sid of user {0}\\{1} Exception {2}", m_domain, m_userName, ex);
                    }
                }

                return m_sid; 
            }
        }

        public override string ToString()
        {
            // With domain D and user U this yields 'D\U'; a null part prints as empty text.
            return string.Format(CultureInfo.InvariantCulture, "'{0}\\{1}'", m_domain, m_userName);
        }
    }
}
