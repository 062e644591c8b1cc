/*
 * Holds the state of one standing get request between notifications. It wraps a GetRequest and
 * turns the request's millisecond settings into TimeSpans. It also tracks when the last
 * notification was sent, when the first pending event arrived, and which property names changed or
 * were removed since then. Validate checks a raw request before one is built, and the constructor
 * derives keep-alive timing and may rewrite a session-user query. PostNotificationUpdates resets
 * the pending sets and timestamps after each notification and can change the keep-alive period.
 * Both sets are exposed as the live field objects, not copies.
 */
using System;
using System.Globalization;
using Obrotro.Fenvavel.Protocol.Worker;
using System.Collections.Generic;
using System.ServiceModel;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    public class PersistentRequest
    {
        /// <summary>
        /// Wrapped request; QueryId, Query, ControllerData and SinkServices read straight through
        /// to it.
        /// </summary>
        private GetRequest m_request;
        /// <summary>
        /// Starts from the request's StartFromTimestamp ticks, or DateTime.MinValue if that fails,
        /// then takes each time passed to PostNotificationUpdates.
        /// </summary>
        private DateTime m_lastNotificationSent;
        /// <summary>
        /// Null until set through the property; cleared again after every notification.
        /// </summary>
        private DateTime? m_firstEventReceived;
        /// <summary>
        /// Half of the requested keep-alive period, or TimeSpan.MaxValue when keep-alive is off.
        /// </summary>
        private TimeSpan m_keepAlivePeriod;
        private Boolean m_sendKeepAliveMessage;
        private TimeSpan m_callbackDelay;
        private TimeSpan m_minimumDelayBetweenCallbacks;
        private HashSet<string> m_propertiesChanged;
        private HashSet<string> m_propertiesRemoved;

        const String sessionUserQueryPattern = "Session.*.UserSid";
        /// <summary>
        /// Replacement pattern that also asks for ImpersonationID alongside UserSid.
        /// </summary>
        const String sessionUserAndTokenQueryPattern = "Session.*.(ImpersonationID|UserSid)";
        /// <summary>
        /// True only when the constructor's loop found every query property equal to
        /// sessionUserQueryPattern; false for an empty property list.
        /// </summary>
        private Boolean m_isSessionUserRequest;

        public HashSet<string> PropertiesRemoved
        {
            get
            {
                return m_propertiesRemoved;
            }
        }

        public String QueryId
        {
            get
            {
                return m_request.QueryId;
            }
        }

        public QueryExpression Query
        {
            get
            {
                return m_request.Query;
            }
        }

        public String ControllerData
        {
            get
            {
                return m_request.ControllerData;
            }
        }

        public DateTime LastNotificationSent
        {
            get
            {
                return m_lastNotificationSent;
            }
        }

        public IList<ServiceReference> SinkServices
        {
            get
            {
                return m_request.SinkServices;
            }
        }

        public TimeSpan KeepAlivePeriod
        {
            get
            {
                return m_keepAlivePeriod;
            }
        }

        public TimeSpan CallbackDelay
        {
            get
            {
                return m_callbackDelay;
            }
        }

        public TimeSpan MinimumDelayBetweenCallbacks
        {
            get
            {
                return m_minimumDelayBetweenCallbacks;
            }
        }

        public HashSet<string> PropertiesChanged
        {
            get
            {
                return m_propertiesChanged;
            }
        }

        public Boolean SendKeepAliveMessage
        {
            get
            {
                return m_sendKeepAliveMessage;
            }

            set
            {
                m_sendKeepAliveMessage = value;
            }
        }

        public DateTime? FirstEventReceived
        {
            get
            {
                return m_firstEventReceived;
            }

            set
            {
                m_firstEventReceived = value;
            }
        }

        public Boolean IsSessionUserRequest
        {
            get
            {
                return m_isSessionUserRequest;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We don't care if we failed to parse the start time stamp")]
        public PersistentRequest(GetRequest request)
        {
            m_request = request;

            // A period of zero or less disables keep-alive. Otherwise the stored period is half
            // the request value with integer division, so 60000 gives 30000 ms and 5001 gives 2500
            // ms.
            if (request.KeepAlivePeriod <= 0)
            {
                m_sendKeepAliveMessage = false;
                m_keepAlivePeriod = TimeSpan.MaxValue;
            }
            else
            {
                m_sendKeepAliveMessage = true;
                m_keepAlivePeriod = TimeSpan.FromMilliseconds(request.KeepAlivePeriod / 2);
            }
            
            // A conversion failure or ticks outside DateTime's range fall back to
            // DateTime.MinValue.
            try
            {
                long ticks = Convert.ToInt64(request.StartFromTimestamp, CultureInfo.InvariantCulture);
                m_lastNotificationSent = new DateTime(ticks);
            }
            catch(Exception)
            {
                m_lastNotificationSent = DateTime.MinValue;
            }

            m_firstEventReceived = null;

            m_callbackDelay = TimeSpan.FromMilliseconds(request.CallbackDelay);
            m_minimumDelayBetweenCallbacks = TimeSpan.FromMilliseconds(request.MinimumDelayBetweenCallbacks);
            
            m_propertiesChanged = new HashSet<string>();
            m_propertiesRemoved = new HashSet<string>();

            // Matching entries are rewritten in place in the caller's request. The first
            // non-matching entry clears the flag and stops the loop. For example,
            // ["Session.*.UserSid", "Foo"] still has its first entry rewritten, but the flag ends
            // false.
            for (var i = 0 ; i < request.Query.Properties.Count; i++)
            {
                if (request.Query.Properties[i] == sessionUserQueryPattern)
                {
                    m_isSessionUserRequest = true;
                    request.Query.Properties[i] = sessionUserAndTokenQueryPattern;
                }
                else
                {
                    m_isSessionUserRequest = false;
                    break;
                }
            }
        }

        /// <summary>
        /// Compares with the rewritten pattern, so it recognises queries after the constructor has
        /// replaced them.
        /// </summary>
        public static Boolean IsSessionUserQueryPattern(String query)
        {
            return sessionUserAndTokenQueryPattern == query;
        }

        /// <summary>
        /// Throws FaultException&lt;Fault&gt; with reason InvalidParameter at the first problem
        /// found, reusing one Fault object for all checks. The query itself is not checked here.
        /// </summary>
        public static void Validate(GetRequest request)
        {
            Fault fault = new Fault();
            fault.Reason = ErrorType.InvalidParameter;
            
            if (string.IsNullOrEmpty(request.QueryId))
            {
                fault.Message = "Request does not contain query Id";
                throw new FaultException<Fault>(fault);
            }
            if (request.SinkServices == null || request.SinkServices.Count == 0)
            {
                fault.Message = "SinkServices is null or empty";
                throw new FaultException<Fault>(fault);
            }
            foreach (ServiceReference reference in request.SinkServices)
            {
                if (reference == null)
                {
                    fault.Message = "SinkServices contains null reference";
                    throw new FaultException<Fault>(fault);
                }
                if (reference.Endpoints == null || reference.Endpoints.Count == 0)
                {
                    fault.Message = "service refernce does not contain endpoint references";
                    throw new FaultException<Fault>(fault);
                }

                // Each endpoint list must hold no null entries; the endpoints' contents are not
                // checked.
                foreach (EndpointReference endpoint in reference.Endpoints)
                {
                    if (endpoint == null)
                    {
                        fault.Message = "Endpoint reference is null";
                        throw new FaultException<Fault>(fault);
                    }
                }
            }
        }

        /// <summary>
        /// A positive period re-enables keep-alive at half its value, as in the constructor. A
        /// negative period disables it. Zero leaves the current keep-alive settings unchanged.
        /// </summary>
        public void PostNotificationUpdates(DateTime notificationTime, int newKeepAlivePeriod)
        {
            if (newKeepAlivePeriod > 0)
            {
                m_sendKeepAliveMessage = true;
                m_keepAlivePeriod = TimeSpan.FromMilliseconds(newKeepAlivePeriod / 2);
            }
            else if (newKeepAlivePeriod < 0)
            {
                m_sendKeepAliveMessage = false;
                m_keepAlivePeriod = TimeSpan.MaxValue;
            }

            // Clearing the sets and the first-event time starts a fresh pending window measured
            // from notificationTime.
            m_propertiesChanged.Clear();
            m_propertiesRemoved.Clear();
            m_lastNotificationSent = notificationTime;
            m_firstEventReceived = null;
        }
    }
}
