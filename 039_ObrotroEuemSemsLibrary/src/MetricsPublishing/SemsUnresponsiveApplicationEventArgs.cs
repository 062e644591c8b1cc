/*
 * Event arguments for a change in a window's unresponsive state. The constructor stores the window
 * cookie, the state, the window title and the list of process paths as named parameters. The typed
 * properties read each one back with a cast.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    public class SemsUnresponsiveApplicationEventArgs : SemsMetricsPublishingEventArgs
    {
        /// <summary>
        /// Represents the unresponsive state that has changed
        /// </summary>
        public enum UnresponsiveState
        {
            /// <summary>
            ///  Indicates Blocked to UnBlock 
            /// </summary>
            Unblocked,

            /// <summary>
            ///  Indicates UnBlocked to Blocked 
            /// </summary>
            InitialBlock,

            /// <summary>
            /// Indicates that window is still blocked
            /// </summary>
            ContinueBlocked
        }

        /// <summary>
        /// Unlike the other keys, this one is public, so outside code can name the window cookie
        /// parameter.
        /// </summary>
        public const string windowCookieParamName = "windowCookie";
        private const string unresponsiveStateParamName = "unresponsiveState";
        private const string windowTitleParamName = "windowTitle";
        private const string processPathsParamName = "processPaths";
        
        /// <summary>
        /// Stores the process path list as passed in, and all four values are stored
        /// unconditionally, including null.
        /// </summary>
        protected internal SemsUnresponsiveApplicationEventArgs(DateTime timestamp, 
                                                                uint sessionId, string semsSessionId,
            int windowCookie,UnresponsiveState unresponsiveState, string windowTitle, IList<String> processPaths) : base(timestamp, sessionId, semsSessionId)
        {
            AddParameter(windowCookieParamName, windowCookie);
            AddParameter(unresponsiveStateParamName, unresponsiveState);
            AddParameter(windowTitleParamName, windowTitle);
            AddParameter(processPathsParamName, processPaths);
        }

        public int WindowCookie
        {
            get { return (int) GetParameter(windowCookieParamName); }
        }

        /// <summary>
        /// Unboxes the enum value exactly as stored by the constructor.
        /// </summary>
        public UnresponsiveState State
        {
            get { return (UnresponsiveState)GetParameter(unresponsiveStateParamName); }
        }

        public string WindowTitle
        {
            get { return (string) GetParameter(windowTitleParamName);}
        }

        /// <summary>
        /// Returns whatever list object was stored, cast back to IList&lt;String&gt;.
        /// </summary>
        public IList<String> ProcessPaths
        {
            get { return (IList<String>)GetParameter(processPathsParamName); }
        }
    }
}
