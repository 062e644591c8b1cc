/*
 * Reports smart card reader state and per-session call counters over WMI, read by a shared base
 * class from a SmartCard object. The singleton builds its SmartCard for the inherited session ID
 * with no reader name and its own fresh SmartCardSessions. The enumerable class keys instances on
 * session ID plus reader name. Its EnumerateIds stores a new SmartCardSessions in a static field,
 * asks it for each session's device names and yields one instance per session and reader pair, and
 * each constructor passes that shared object to its SmartCard. When no reader is found in any
 * session, a single instance for CurrentSessionId with a null reader name is yielded.
 */
using System;
using System.Collections.Generic;
using Obrotro.HDX.WMI.Provider.VC;

namespace Obrotro.HDX.WMI.Provider.Classes
{
    [System.Management.Instrumentation.ManagementEntity(Name = "Obrotro_VirtualChannel_SmartCard_Base")]
    class Obrotro_VirtualChannel_SmartCard_Base : Obrotro_VirtualChannel
    {
        /// <summary>
        /// Reader probes guard on ReaderInfo and session counters guard on SessionInfo, so one
        /// group can report values while the other falls back to defaults.
        /// </summary>
        protected SmartCard _smartCard;
        
        /// <summary>
        /// Virtual so the enumerable class can return its bound key value in place of the name
        /// reported by ReaderInfo.
        /// </summary>
        [System.Management.Instrumentation.ManagementProbe]
        public virtual string Component_ReaderName
        {
            get
            {
                if (_smartCard == null || _smartCard.ReaderInfo == null)
                {
                    return null;
                }
                return _smartCard.ReaderInfo.ReaderName;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public int Component_Reader_UpdateSeqNumber
        {
            get
            {
                if (_smartCard == null || _smartCard.ReaderInfo == null)
                {
                    return 0;
                }
                return _smartCard.ReaderInfo.UpdateSeqNumber;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public int Component_Reader_StateBitMask
        {
            get
            {
                if (_smartCard == null || _smartCard.ReaderInfo == null)
                {
                    return 0;
                }
                // The cast hands the bit mask to WMI as an int.
                return (int)_smartCard.ReaderInfo.StateBitMask;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public byte[] Component_Reader_Atr
        {
            get
            {
                if (_smartCard == null || _smartCard.ReaderInfo == null)
                {
                    return null;
                }
                return _smartCard.ReaderInfo.Atr;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public int Component_Session_NumExecutedSCardCalls
        {
            get
            {
                if (_smartCard == null || _smartCard.SessionInfo == null)
                {
                    return 0;
                }
                return _smartCard.SessionInfo.NumExecutedSCardCalls;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public int Component_Session_NumPendingGetStatusChanges
        {
            get
            {
                if (_smartCard == null || _smartCard.SessionInfo == null)
                {
                    return 0;
                }
                return _smartCard.SessionInfo.NumPendingGetStatusChanges;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public int Component_Session_NumPendingTransactions
        {
            get
            {
                if (_smartCard == null || _smartCard.SessionInfo == null)
                {
                    return 0;
                }
                return _smartCard.SessionInfo.NumPendingTransactions;
            }
        }

        [System.Management.Instrumentation.ManagementProbe]
        public int Component_Session_NumPendingResourceManagerQueryRunnings
        {
            get
            {
                if (_smartCard == null || _smartCard.SessionInfo == null)
                {
                    return 0;
                }
                return _smartCard.SessionInfo.NumPendingResourceManagerQueryRunnings;
            }
        }
    }

    [System.Management.Instrumentation.ManagementEntity(Name = "Obrotro_VirtualChannel_SmartCard", Singleton = true)]
    class Obrotro_VirtualChannel_SmartCard : Obrotro_VirtualChannel_SmartCard_Base
    {
        [System.Management.Instrumentation.ManagementBind]
        public Obrotro_VirtualChannel_SmartCard()
        {
            try
            {
                // Passes a null reader name and a fresh SmartCardSessions instead of the static
                // one, so the singleton does not depend on EnumerateIds having run.
                _vc = _smartCard = new SmartCard(_sessionID,null,new SmartCardSessions());
                _lastError = _vc.LastError;
            }
            catch (Exception x)
            {
                _lastError = x.Message;
            }
        }
    }

    [System.Management.Instrumentation.ManagementEntity(Name = "Obrotro_VirtualChannel_SmartCard_Enum")]
    class Obrotro_VirtualChannel_SmartCard_Enum : Obrotro_VirtualChannel_SmartCard_Base
    {
        /// <summary>
        /// Static and null until EnumerateIds runs, so constructors bound before then pass null to
        /// SmartCard. It is replaced on every enumeration.
        /// </summary>
        static SmartCardSessions _sessions;
        string _readerName;

        [System.Management.Instrumentation.ManagementBind]
        public Obrotro_VirtualChannel_SmartCard_Enum(uint sessionID, string component_ReaderName)
        {
            // Both keys are stored before the try, so SessionID and Component_ReaderName still
            // answer if SmartCard construction throws.
            _sessionID = sessionID;
            _readerName = component_ReaderName;
            try
            {
                _vc = _smartCard = new SmartCard(sessionID, component_ReaderName, _sessions);
                _lastError = _vc.LastError;
            }
            catch (Exception x)
            {
                _lastError = x.Message;
            }
        }

        /// <summary>
        /// This is an enumerator that is necessary for creating the instance
        /// </summary>
        /// <returns></returns>
        [System.Management.Instrumentation.ManagementEnumerator]
        static public System.Collections.IEnumerable EnumerateIds()
        {
            // initialize the sessions
            try
            {
                // Inside an iterator this runs on the first MoveNext, so every instance yielded
                // below is built with the object created here.
                _sessions = new SmartCardSessions();
            }
            catch(Exception x)
            {
                System.Diagnostics.Trace.WriteLine(x.Message);  // do not generate an fatal error
                // A null value skips the per-device loop and leads straight to the fallback
                // instance.
                _sessions = null;
            }

            // it is possible that _sessions will be empty or null depending on 
            // whether or not there are smart cards attached, but the instances
            // need to be created with whatever information is available
            bool deviceFound = false;
            // Example: for sessions 1 and 2, if GetDevicesForSessionID returns nothing for 1 and
            // two names for 2, the loop yields (2, first name) and (2, second name), and no
            // fallback follows.
            SessionInfo[] sessions = Session.Instance.GetSessions();
            if (_sessions != null && sessions != null && sessions.Length > 0)
            {
                foreach (SessionInfo session in sessions)
                {
                    List<string> deviceNamesForSession = _sessions.GetDevicesForSessionID(session.SessionID);
                    if (deviceNamesForSession != null && deviceNamesForSession.Count > 0)
                    {
                        foreach(string deviceName in deviceNamesForSession)
                        {
                            yield return new Obrotro_VirtualChannel_SmartCard_Enum(session.SessionID, deviceName);
                        }
                        // This flag becomes true once any session has returned a
                        // device; it stops the fallback instance from being added.
                        deviceFound = true;
                    }
                }
            }
            
            // Also reached when GetSessions returns null or empty, or when every session's device
            // list is null or empty.
            if(!deviceFound)
            {
                // there are no smart cards, but still need to return an instance in order to get 
                // the SmartCard version
                yield return new Obrotro_VirtualChannel_SmartCard_Enum(Session.Instance.CurrentSessionId,null);
            }
        }

        [System.Management.Instrumentation.ManagementKey]
        public override uint SessionID
        {
            get
            {
                return _sessionID;
            }
        }

        /// <summary>
        /// Second key alongside SessionID. It returns the name given to bind, which is null for the
        /// fallback instance, instead of reading ReaderInfo.
        /// </summary>
        [System.Management.Instrumentation.ManagementKey]
        public override string Component_ReaderName
        {
            get
            {
                return _readerName;
            }
        }
    }
}
