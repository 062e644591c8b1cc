/*
 * Formats a log line and passes it to System.Diagnostics.Trace. The line holds the milliseconds
 * since App.AppStartupTime, a level label, the component name and the message, separated by tabs.
 * For example, an error in NativeMethods 1523 ms after start begins "1523:", then a tab and
 * "ERROR:Component:NativeMethods".
 */
using System;
using System.Text;

namespace FileExplorer.Framework
{
    class Trace
    {
        public static void WriteLine(String msg, AppComponents Component, Level TraceLevel)
        {
            StringBuilder debugMsg = new StringBuilder();

            // Rounded to whole milliseconds.
            debugMsg.Append(Math.Round((DateTime.Now - App.AppStartupTime).TotalMilliseconds,0) +":\t");

            switch (TraceLevel)
            {
                case Level.Error:
                    debugMsg.Append("ERROR:");  /*Error*/
                    break;
                case Level.Information:
                    debugMsg.Append("Information:");  /*Information*/
                    break;
                case Level.Verbose:
                    debugMsg.Append("VERBOSE:");  /*Verbose*/
                    break;
                case Level.Warning:
                    debugMsg.Append("WARNING:");  /*Warning*/
                    break;
                // Any Level value outside the four handled ones is labelled UNKNOWN.
                default:    /*Unknown type*/
                    debugMsg.Append("UNKNOWN:");
                    break;
            }
            debugMsg.Append("Component:" + Component.ToString() + "\t:\t" + msg);

            System.Diagnostics.Trace.WriteLine(debugMsg.ToString());

            return;
        }
    }

}
