//////////////////////////////////////////////////////////////////////////////////////
// ACR.cs
// This file maintains the ACR logic for the service.  Be careful when changing this
//	file.  This is accessed from background worker threads.
//////////////////////////////////////////////////////////////////////////////////////
using System;
using System.Text;
using Obrotro.Utils.Diagnostics;
using System.Reflection;
using Obrotro.Portica.Configuration;
using Obrotro.Utils.Kernel32;
using Obrotro.Portica.ICA;
using Obrotro.Portica.EventLogger;
using Microsoft.Win32;

namespace Obrotro.Portica
{
    class Acr
    {
        const long AcrAuthenticationFailedEventId = 9006;
        /// <summary>
        /// Event id written as a Warning entry, with no insertion strings, by
        /// ValidACRCookieAvailable when a non-default stored cookie does not match the connection's
        /// cookie.
        /// </summary>
        const long AcrUserAuthenticatedEventId = 9007;

        /// <summary>
        /// Refreshed from the AllowAutoClientReconnect policy on every call to SetupAcrForUser,
        /// CheckForAcrConnection and EnableAcrOrClearCookie (the last only when bHandleAcr is
        /// true).
        /// </summary>
        bool m_acrEnabled;
        /// <summary>
        /// A default-constructed ACRCOOKIE means "no cookie"; ValidACRCookieAvailable compares
        /// against new ACRCOOKIE() to detect it, so resetting to default disables any match until
        /// SetupNewACRCookie fills it again.
        /// </summary>
        ACRCOOKIE m_acrCookie = new ACRCOOKIE();
        /// <summary>
        /// Guards the cookie and the flags; every public method that writes them takes this lock,
        /// and the private helpers rely on their callers holding it.
        /// </summary>
        object m_acrLock;
        /// <summary>
        /// Armed by CheckForAcrConnection and consumed by the next SetupAcrForUser, which logs at
        /// most one success event per arming.
        /// </summary>
        bool m_acrSuccessEventToLog;
        bool m_acrRequiresReauthentication;
        Win32EventLogger m_eventLogger;

        public Acr()
        {
            // initialize private instance data
            m_acrLock = new Object();
            // Reauthentication is required until CheckForAcrConnection has read the ACRRequireAuth
            // policy.
            m_acrRequiresReauthentication = true;
            m_eventLogger = new Win32EventLogger("Obrotro ICA Service");
        }

        public bool RequiresReauthentication
        {
            get
            {
                // Read without taking m_acrLock; it is only written under the lock in
                // CheckForAcrConnection.
                return m_acrRequiresReauthentication;
            }
        }

        public bool SuccessEventToLog
        {
            get
            {
                return m_acrSuccessEventToLog;
            }
            set
            {
                // some operations may have two threads modifying ACR cookie
                lock (m_acrLock)
                {
                    m_acrSuccessEventToLog = value;
                }
            }
        }

        /// <summary>
        /// Issues a fresh cookie when the policy allows it and writes the pending success event. It
        /// returns true regardless of the policy or of whether the session accepted the cookie.
        /// </summary>
        public bool SetupAcrForUser(string domain, string username)
        {
            // some operations may have two threads modifying ACR cookie
            lock (m_acrLock)
            {
                // we can't cache this policy because it could change while service is running.
                ICAPoliciesAccessors icaPolicies = new ICAPoliciesAccessors(Obrotro.GroupPolicy.Accessors.LockSetting.No, Obrotro.GroupPolicy.Accessors.CacheSetting.No);
                m_acrEnabled = icaPolicies.AllowAutoClientReconnect;

                if (m_acrEnabled)
                {
                    SetupNewACRCookie();
                }


                // Cleared before writing so repeated calls log nothing more until
                // CheckForAcrConnection arms the flag again.
                if (m_acrSuccessEventToLog)
                {
                    // reset flag so will only log once.
                    m_acrSuccessEventToLog = false;

                    string[] insertionStrings = new string[1];
                    StringBuilder stb = new StringBuilder();
                    stb.Append(domain);
                    stb.Append("\\");
                    stb.Append(username);
                    insertionStrings[0] = stb.ToString();
                    m_eventLogger.WriteEvent(AcrUserAuthenticatedEventId, insertionStrings, System.Diagnostics.EventLogEntryType.Information);
                }
            }
            return true; // ACR is setup for user. Cookie returned by plugin is still in scope when this change is made.
        }

        /// <summary>
        /// Called only from SetupAcrForUser while m_acrLock is held. PICAGenerateCookie fills
        /// m_acrCookie in place, and the new cookie is then handed to the IcaSession from the
        /// shared locked container. Returns false if generation fails or no session item is
        /// available.
        /// </summary>
        bool SetupNewACRCookie()
        {

            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool setCookie = false;

            if (Pica.PICAGenerateCookie(ref m_acrCookie) != Errors.PICA_SUCCESS)
            {
                trace.Log(FunctionTraceLevel.Summary, "PICAGenerateCookie failed.");
            }
            else
            {
                trace.Log(FunctionTraceLevel.Full, "PICAGenerateCookie succeeded.");
                using (LockedItem<IcaSession> item = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                {
                    // With no session item, the generated cookie stays in m_acrCookie but is not
                    // passed to any session, and the method returns false.
                    if (item != null)
                    {
                        setCookie = item.Item.SetCookie(ref m_acrCookie);
                    }
                }
                trace.Log(FunctionTraceLevel.Full, "IcaSession.SetCookie returned.");
            }

            trace.Exit();
            return setCookie;
        }

        public void ClearAcrCookie()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // some operations may have two threads modifying ACR cookie
            lock (m_acrLock)
            {
                // After this reset, ValidACRCookieAvailable rejects every incoming cookie until a
                // new one is generated.
                m_acrCookie = new ACRCOOKIE();
            }

            trace.Exit();
        }

        /// <summary>
        /// Re-reads the policies and stores the reauthentication requirement. If ACR is enabled, it
        /// reports whether the caller's cookie matches the stored one and arms the success event
        /// according to the ACRLogEvents policy.
        /// </summary>
        public bool CheckForAcrConnection(ref ACRCOOKIE cookie)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool connectionIsAcr = false;
            // some operations may have two threads modifying ACR cookie
            lock (m_acrLock)
            {
                bool acrLogEvent = false;
                // Disarmed first, so the success event stays pending only when this call finds ACR
                // enabled and logging requested.
                m_acrSuccessEventToLog = false;
                ACRRequireAuthEnum acrAuth = ACRRequireAuthEnum.RequireAuth;
                ACRLogEventsEnum acrLog = ACRLogEventsEnum.LogACREvents;

                // we can't cache this policy because it could change while service is running.
                ICAPoliciesAccessors icaPolicies = new ICAPoliciesAccessors(Obrotro.GroupPolicy.Accessors.LockSetting.No, Obrotro.GroupPolicy.Accessors.CacheSetting.No);

                m_acrEnabled = icaPolicies.AllowAutoClientReconnect;

                acrAuth = icaPolicies.ACRRequireAuth;
                // Only RequireAuth sets the flag; any other policy value clears it.
                if (acrAuth == ACRRequireAuthEnum.RequireAuth)
                {
                    m_acrRequiresReauthentication = true;
                }
                else
                {
                    m_acrRequiresReauthentication = false;
                }

                acrLog = icaPolicies.ACRLogEvents;
                if (acrLog == ACRLogEventsEnum.LogACREvents)
                {
                    acrLogEvent = true;
                }
                else
                {
                    acrLogEvent = false;
                }

                // When ACR is disabled, the cookie is never compared and the result stays false.
                if (m_acrEnabled)
                {
                    // if ACR feature is turned on, check if the ACR cookie is valid
                    connectionIsAcr = ValidACRCookieAvailable(ref cookie);

                    // Armed whenever ACR is enabled and logging is requested, whether or not the
                    // cookies matched.
                    m_acrSuccessEventToLog = acrLogEvent;
                }
            }
            trace.Exit();
            return connectionIsAcr;
        }

        /// <summary>
        /// The caller must hold m_acrLock. Outcomes: stored cookie default gives false with no
        /// event (even if the caller's is also default); stored non-default but unequal gives false
        /// plus the warning event; stored non-default and equal gives true.
        /// </summary>
        bool ValidACRCookieAvailable(ref ACRCOOKIE cookie)
        {
            bool connectionIsAcr = false;
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (!m_acrCookie.Equals(new ACRCOOKIE()) && m_acrCookie.Equals(cookie))
            {
                trace.Log("Cookies are equal!");
                connectionIsAcr = true;
            }
            else
            {
		trace.Log("Cookies don't match.");
                if (m_acrCookie.Equals(new ACRCOOKIE()))
                {
                    trace.Log("Default cookies on either side - no need to log.");
                }
                else
                {
                    m_eventLogger.WriteEvent(AcrAuthenticationFailedEventId, null, System.Diagnostics.EventLogEntryType.Warning);
                }
            }
            trace.Exit("Return {0}", connectionIsAcr);

            return connectionIsAcr;
        }

        /// <summary>
        /// When bHandleAcr is set and ACR is allowed, it starts ACR listening after an unexpected
        /// break, or after a recent unexpected disconnect reported through the registry. Every
        /// other path resets the cookie so a stale one cannot match later.
        /// </summary>
        public bool EnableAcrOrClearCookie(bool bHandleAcr, BROKENCLASS brokenReason)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool result = false;

            // some operations may have two threads modifying ACR cookie
            lock (m_acrLock)
            {
                if (bHandleAcr)
                {
                    bool sessionRelEnabled = false;

                    // don't cache the policies as the registry values could change while service is running
                    ICAPoliciesAccessors icaPolicies = new ICAPoliciesAccessors(Obrotro.GroupPolicy.Accessors.LockSetting.No, Obrotro.GroupPolicy.Accessors.CacheSetting.No);

                    m_acrEnabled = icaPolicies.AllowAutoClientReconnect;
                    sessionRelEnabled = icaPolicies.AcceptSessionReliabilityConnections;

                    bool cgpUnexpectedDisconnect = false;
                    if (sessionRelEnabled)
                    {
                        try
                        {
                            // read the registry value that was set by the CGP service at the last unexpected disconnect
                            RegistryKey cgpSubKey = Registry.CurrentUser.OpenSubKey("Software\\Obrotro\\CtxCgpService");

                            if (cgpSubKey != null)
                            {
                                object o = cgpSubKey.GetValue("LastUnexpectedDisconnectTime");
                                if (o != null)
                                {
                                    // The registry value is expected to be a DWORD boxed as int
                                    // and is reinterpreted as uint; any other value type throws
                                    // InvalidCastException, which the catch below absorbs.
                                    uint cgpLastUnexpectedDis = (uint)((int)o);
                                    // TickCount is milliseconds and wraps around; casting to uint
                                    // puts both values in the same unsigned range.
                                    uint curTime = (uint)Environment.TickCount;

                                    trace.Log(FunctionTraceLevel.Full, "CGP Service LastUnexpectedDisconnectTime {0} currentTime {1}", cgpLastUnexpectedDis, curTime);

                                    uint disconnectInterval = 0;
                                    if (curTime >= cgpLastUnexpectedDis)
                                    {
                                        disconnectInterval = curTime - cgpLastUnexpectedDis;
                                    }
                                    else
                                    {
                                        // Wrap case: last = 4294967000 and cur = 500 give
                                        // 4294967295 - 4294967000 = 295, plus 1, plus 500, so the
                                        // interval is 796 ms.
                                        disconnectInterval = UInt32.MaxValue - cgpLastUnexpectedDis;
                                        disconnectInterval++;
                                        disconnectInterval += curTime;
                                    }

                                    // A disconnect counts only if it was recorded less than 10000
                                    // ms (10 seconds) before this call.
                                    uint maxStaleDisconnectTime = 10000;
                                    if (disconnectInterval < maxStaleDisconnectTime)
                                    {
                                        cgpUnexpectedDisconnect = true;
                                    }
                                }
                                else
                                {
                                    // there was no unexpected disconnect reported by the CGP service
                                    trace.Log(FunctionTraceLevel.Full, "CGP Service LastUnexpectedDisconnectTime HKCU registry value does not exist.");
                                }
                            }
                            else
                            {
                                // there was no unexpected disconnect reported by the CGP service
                                trace.Log(FunctionTraceLevel.Full, "Obrotro CGP Service HKCU registry subkey does not exist.");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any registry or cast failure is only traced, and
                            // cgpUnexpectedDisconnect stays false.
                            trace.Except(ex);
                        }
                    }

                    trace.Log(FunctionTraceLevel.Full, "AcrEnabled {0} CgpEnabled {1} brokenReason {2} cgpUnexpectedDisconnect {3}",
                                 m_acrEnabled, sessionRelEnabled, brokenReason, cgpUnexpectedDisconnect);

                    if (m_acrEnabled)
                    {
                        // Either signal is enough: an unexpected broken class, or a disconnect
                        // recent enough per the check above.
                        if ((brokenReason == BROKENCLASS.Unexpected) ||
                            (cgpUnexpectedDisconnect == true))
                        {
                            Single<StackManager>.instance.EnableACRListen();
                            result = true;
                        }
                        else
                        {
                            // An expected break does not qualify for reconnection, so the cookie
                            // is dropped.
                            m_acrCookie = new ACRCOOKIE();
                        }
                    }
                    else
                    {
                        // With ACR disallowed by policy, no reconnection can use the cookie, so it
                        // is dropped.
                        m_acrCookie = new ACRCOOKIE();
                    }

                }
                else
                {
                    // clear cookie so next ACR connection will have valid cookie to mark as reconnect.
                    m_acrCookie = new ACRCOOKIE();
                }
            }

            // True only when EnableACRListen was called; every cookie-clearing path returns false.
            trace.Exit("Result = {0}", result);
            return result;
        }
    }
}
