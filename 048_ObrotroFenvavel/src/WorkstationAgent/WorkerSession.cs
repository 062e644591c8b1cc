using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Principal;
using Obrotro.Fenvavel.FenvavelController.DynamicDataStore;
using Obrotro.Fenvavel.DorraZo;
using Obrotro.Fenvavel.DorraZo.EventLogManagement;
using Obrotro.Fenvavel.Protocol;
using Obrotro.FENVAVEL.EventLog;

namespace Obrotro.Fenvavel.WorkstationAgent
{
   /// <summary>
   /// Holds one session's state. A session end is logged on dispose only when brokering data with a
   /// user SID caused a start to be logged.
   /// </summary>
   public class WorkerSession : IDisposable
   {
      public WorkerSession(string sessionId, DateTime startTime, IEventLogManager eventLogManager)
      {
         m_sessionId = sessionId;
         // Starts with an empty user object rather than null.
         m_user = new WorkerSessionUser();
         m_startTime = startTime;
         m_eventLogManager = eventLogManager;
      }
      public WorkerSessionUser User
      {
         get { return m_user; }
         set { m_user = value; }
      }
      public string SessionId
      {
         get { return m_sessionId; }
         set { m_sessionId = value; }
      }
      public WorkerSessionState State
      {
         get { return m_state; }
         set { m_state = value; }
      }
      public bool LicenseResult
      {
         get { return m_licenseResult; }
         set { m_licenseResult = value; }
      }
      public string AnnoyanceProfile
      {
         get { return m_annoyanceProfile; }
         set { m_annoyanceProfile = value; }
      }
      public DateTime StartTime
      {
         get { return m_startTime; }
      }

      /// <summary>
      /// The user that this session was brokered to. Should only be called when the other fields from <see cref="BrokeringData"/> are populated.
      /// </summary>
      [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
         Justification = "Do not want any exception when translating from sid to user name to kill the service")]
      public String BrokeringUserName
      {
         get
         {
            // Null means not yet resolved. Any resolved value, even the placeholder, is cached
            // until BrokeringData is assigned again.
            if (m_brokeringUserName == null)
            {
               string userSid = BrokeringUserSid;
               if (String.IsNullOrEmpty(userSid))
               {
                  m_brokeringUserName = "<Unknown User>";
               }
               else
               {
                  try
                  {
                     SecurityIdentifier sid = new SecurityIdentifier(userSid);
                     var ntAccount = (NTAccount)sid.Translate(typeof(NTAccount));
                     m_brokeringUserName = ntAccount.ToString();
                  }
                  catch (Exception ex)
                  {
                     Log.TraceErr("Exception getting brokered user name: {0}", ex);
                  }

                  // When translation throws or yields nothing, the raw SID string is shown so the
                  // log still identifies the user.
                  if (String.IsNullOrEmpty(m_brokeringUserName))
                  {
                     m_brokeringUserName = userSid;
                  }
               }
            }

            return m_brokeringUserName;
         }
      }

      public string BrokeringUserSid
      {
         get
         {
            // Only the first "Brokering.UserSid" entry is used. If none exists, the value stays
            // null and the list is scanned again on the next call.
            if ((null == m_brokeringUserSid) && (null != m_brokeringData))
            {
               foreach (var data in m_brokeringData)
               {
                  if (data.Key == "Brokering.UserSid")
                  {
                     m_brokeringUserSid = data.Value;
                     break;
                  }
               }
            }
            return m_brokeringUserSid;
         }
      }

      /// <summary>
      /// Set the current brokering data. If the data contains information about a brokered user, this will log
      /// the fact that a session has started.
      /// </summary>
      /// <remarks>If the getter returns null, it means there is no brokering data to publish. </remarks>
      [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures",
         Justification = "This property is only used internally")]
      [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly",
         Justification = "It is expected that the caller can replace the collection")]
      public IList<KeyValuePair<string, string>> BrokeringData
      {
         get
         {
            return m_brokeringData;
         }
         set
         {
            m_brokeringData = value;

            // Force recalculation of the brokering user, and decide whether we need to log a session start
            m_brokeringUserSid = null;
            m_brokeringUserName = null;
            // The caches are cleared first because the start check reads both. Each assignment
            // carrying a SID logs another start. Assigning data without one clears the end flag,
            // so no end is logged.
            m_logSessionEnd = LogSessionStartIfNeeded();
         }
      }

      /// <summary>
      /// Copies the whitelisted entries and then drops the list, so BrokeringData returns null
      /// afterwards. The cached SID and name remain for the end-of-session log.
      /// </summary>
      [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures",
         Justification = "This method is only used internally")]
      public void FillInBrokeringSessionProperties(IList<DataEntry> dataEntries)
      {
         // If m_brokeringData is set, fill in the session specific brokering data elements
         if (m_brokeringData != null)
         {
            IList<string> publishKeys = new string[] { 
                  "Brokering.PublishedEntity", "Brokering.Domain", "Brokering.User", 
                  "Brokering.ControllerSessionID", "Brokering.UserSid", "DeviceID" };

            foreach (var curData in m_brokeringData)
            {
               if (publishKeys.Contains(curData.Key))
               {
                  // For example, session "3" with key "Brokering.User" gives
                  // "Session.3.Brokering.User".
                  String key = String.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", "Session", m_sessionId, curData.Key);
                  dataEntries.Add(new DataEntry(key, curData.Value));
               }
            }

            // Get rid of this data since we are finished with it
            m_brokeringData = null;
         }
      }

      /// <summary>
      /// This function is called whenever new brokering data is published. It determines if a brokered user
      /// is associated with the session. If so, then we log a session start.
      /// </summary>
      /// <returns>True if user is associated with brokered connection, false otherwise</returns>
      private bool LogSessionStartIfNeeded()
      {
         Log.TraceEntryExit("WorkerSession.LogSessionStartIfNeeded({0})", m_sessionId);

         // Resolves and caches the SID and name as a side effect.
         bool providedBrokeringUserSid = !(String.IsNullOrEmpty(BrokeringUserSid));
         if (providedBrokeringUserSid)
         {
            String userName = BrokeringUserName;
            Log.TraceMsg("Session {0} started for brokering user {1}", m_sessionId, userName);
            m_eventLogManager.DetectedInfo("BrokeredSessionState",
                  MessageEnum.BrokeredSessionStarted, userName, m_sessionId);

            return true;
         }
         return false;
      }

      #region IDisposable Members

      public void Dispose()
      {
         this.Dispose(true);
         GC.SuppressFinalize(this);
      }

      protected virtual void Dispose(bool disposing)
      {
         // The flag is cleared after logging, so repeated Dispose calls log the end only once.
         if (disposing && m_logSessionEnd)
         {
            Log.TraceMsg("Session {0} ended.", m_sessionId);
            m_eventLogManager.DetectedInfo("BrokeredSessionState",
                  MessageEnum.BrokeredSessionEnded, m_sessionId, BrokeringUserName);

            m_logSessionEnd = false;
         }
      }

      #endregion

      private string m_sessionId;
      private WorkerSessionState m_state;
      private WorkerSessionUser m_user;
      private bool m_licenseResult;
      private string m_annoyanceProfile;
      private DateTime m_startTime;
      private bool m_logSessionEnd;
      private string m_brokeringUserSid;
      private IEventLogManager m_eventLogManager;
      private string m_brokeringUserName;

      [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
      private IList<KeyValuePair<string, string>> m_brokeringData;
   }
}
