/*
 * Writes Windows event log entries identified by an instance id rather than by message text.
 * Win32EventLogger extends EventLog and takes its source name at construction. Its WriteEvent
 * wraps the base call, so argument, state and Win32 errors are traced instead of thrown.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.EventLogger
{
    class Win32EventLogger : global::System.Diagnostics.EventLog
    {
        public const string PORTICA_EVENT_SOURCE_NAME = "Portica";
        public const int PORTICA_EVENT_CATEGORY = 5;

        public Win32EventLogger(string sourceName) 
        {
            if (sourceName != null)
            {
                // A null name leaves Source at its default instead of throwing here.
                Source = sourceName;
            }
        }

        public void WriteEvent(long instanceId, Object[] args, EventLogEntryType type)
        {
            FunctionTrace methodTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {
                long validInstanceId = instanceId;

                // Category 0 means no category; args become the entry's insertion strings.
                EventInstance eventInstance = new EventInstance(validInstanceId, 0);
                eventInstance.EntryType = type;
                // Resolves to the base EventLog overload that takes an EventInstance and values,
                // not to this method.
                WriteEvent(eventInstance, args);
            }
            catch (global::System.ArgumentOutOfRangeException e)
            {
                methodTrace.Log(FunctionTraceLevel.Error, "Exception writing to event log: {0}", e.ToString());
            }
            catch (global::System.ArgumentNullException e)
            {
                methodTrace.Log(FunctionTraceLevel.Error, "Exception writing to event log: {0}", e.ToString());
            }
            catch (global::System.ArgumentException e)
            {
                methodTrace.Log(FunctionTraceLevel.Error, "Exception writing to event log: {0}", e.ToString());
            }
            catch (global::System.InvalidOperationException e)
            {
                methodTrace.Log(FunctionTraceLevel.Error, "Exception writing to event log: {0}", e.ToString());
            }
            catch (global::System.ComponentModel.Win32Exception e)
            {
                methodTrace.Log(FunctionTraceLevel.Error, "Exception writing to event log: {0}", e.ToString());
            }
 
        }
    }
}
