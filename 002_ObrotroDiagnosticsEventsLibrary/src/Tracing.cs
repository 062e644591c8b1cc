using System;
using System.Linq;
using System.Text;
using System.Security;
using System.Threading;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Globalization;

namespace Obrotro.Diagnostics.Events.Library
{
    /// <summary>
    /// A delegate to determine if a trace category (channel) and level (severity) are enabled.
    /// </summary>
    public delegate bool TraceIsEnabled(int category, int level);

    /// <summary>
    /// Miscellaneous general tracing routines.
    /// </summary>
    public static class Tracing
    {
        // A well known GUID.  Used in place of some GUIDs
        // Note: CdeGuid is the GUID of the CdeProviderTraceLog...
        // The fact that it also is a well known GUID is compatible with programs which consume xml blobs from cdf providers, as they expect this GUID.
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Cde")]
        public static readonly Guid CdeGuid = new Guid("CDE107C4-5480-4B2F-86B7-159879465BF3");
            

        /// <summary>
        /// The maximum length of a trace statement.  In CDF this is at least 8192-64=8128, and perhaps more.  To determine the true value do this:
        /// cdftest -v -t xx and see what TRACEMAXMSGLEN is reported.  For now just use the known minimum.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId="Cdf")]
        private const int CdfMaxTraceLength = 8192 - 1;

        /// <summary>
        /// The maximum length of xml that could be produced.  Over this length the output is replaced by a short marker.
        /// </summary>
        private const int MaxXmlLength = 8 * 1000 * 1000;
        private const int HeaderLength = 56;
        private const string s_mainXml = "<e><v>{0}</v>{1}{2}{3}<p>{4}</p>{5}</e>";
        private const string s_argumentXml = "<a><n>{0}</n><t>{1}</t><d>{2}</d></a>";
        private static long Sequence;

        /// <summary>
        /// Creat an xml blob from the metadata.
        /// </summary>
        /// <param name="version">An identifiable version string, inlucinding the version number that CdeEventSource correpsonds to.</param>
        /// <param name="highResTime">Optional argument (passing null = don't include), the high resolution time stamp.</param>
        /// <param name="time">Optional argument (passing null = don't include), the time stamp.</param>
        /// <param name="sequence">Optional argument (passing null = don't include), the sequence number.</param>
        /// <param name="fullyQualifiedMethodName">The name of the method, including the namespace and the interface name, that this method was generated for.</param>
        /// <param name="argumentNames">The names of the arguments.</param>
        /// <param name="argumentTypeNames">Type names of the arguments.</param>
        /// <param name="argumentValues">Trace output for the arguments.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We do mean to catch all exceptions!")]
        public static StringBuilder ToXml(string version, long? time, long? highResTime, long? sequence, string fullyQualifiedMethodName, string[] argumentNames, string[] argumentTypeNames, string[] argumentValues)
        {
            // This builder is created outside the try so that the catch block can still return it.
            // On failure the exception text is prepended to any partial XML.
            StringBuilder main = new StringBuilder();
            try
            {
                StringBuilder arguments = new StringBuilder();
                for (int i = 0; i < argumentNames.Length; i++)
                {
                    // Only the value is escaped. Names and type names are inserted verbatim. The
                    // three arrays are indexed in step, so a shorter type or value array throws
                    // and the exception text is returned in place of the XML.
                    arguments.AppendFormat(
                        CultureInfo.InvariantCulture,
                        Tracing.s_argumentXml,
                        argumentNames[i],
                        argumentTypeNames[i],
                        SecurityElement.Escape(argumentValues[i])
                        );
                }

                string timeXml = "";
                if (time != null)
                {
                    timeXml = string.Format(CultureInfo.InvariantCulture, "<i>{0}</i>", time.ToString());
                }

                string highResTimeXml = "";
                if (highResTime != null)
                {
                    highResTimeXml = string.Format(CultureInfo.InvariantCulture, "<h>{0}</h>", highResTime.ToString());
                }

                main.AppendFormat(
                    CultureInfo.InvariantCulture,
                    Tracing.s_mainXml,
                    version,
                    timeXml,
                    highResTimeXml,
                    sequence == null ? "" : sequence.ToString(),
                    fullyQualifiedMethodName,
                    arguments
                    );
            }
            catch (Exception e)
            {
                Debug.WriteLine("Failed the creation of the XML blob:" + e.ToString());
                main.Insert(0, e.ToString());
            }
            return main;
        }

        /// <summary>
        /// Trace a possibly lengthy XML blob. This is going to split the blob into numbered chunks if necessary.
        /// </summary>
        /// <param name="trace">The delegate which knows how to write the blob to the category/level/channel.</param>
        /// <param name="xml">The xml blob, which may be large. You should use StringBuilder ToXml to create this.</param>
        public static void TraceXmlBlob(Action<string> trace, StringBuilder xml)
        {
            if (xml.Length > MaxXmlLength)
            {
                trace(string.Format(CultureInfo.InvariantCulture, "{{{0}}}---", CdeGuid.ToString()));
            }
            else
            {
                // The sequence id is taken even for single-record output, so ids seen in chunked
                // records can have gaps.
                long sequenceId = Interlocked.Increment(ref Sequence);

                // HeaderLength reserves room for the GUID prefix and chunk numbering. With
                // CdfMaxTraceLength 8191 and HeaderLength 56, XML of up to 8135 characters goes
                // out as one record.
                if ((xml.Length+HeaderLength) <= Tracing.CdfMaxTraceLength)
                {
                    trace(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "{{{0}}}{1}",
                            CdeGuid.ToString(),
                            xml.ToString()
                            )
                        );
                }
                else
                {
                    // Each chunk carries 8135 characters. For 20000 characters this gives 1 +
                    // 20000/8135 = 3 chunks. When the length is an exact multiple, for example
                    // 16270, the count is 3 and the last chunk is empty.
                    int numChunks = 1 + xml.Length / (Tracing.CdfMaxTraceLength - HeaderLength);

                    int start = 0;
                    for (int i = 0; i < numChunks; i++)
                    {
                        int count = Tracing.CdfMaxTraceLength - HeaderLength;
                        // This clamps the final chunk to the remaining characters, so
                        // ToString(start, count) stays in range.
                        if ((start + count) > xml.Length) count = xml.Length - start;
                        trace(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "{{{0}}}-{1}-{2}-{3}--{4}",
                                CdeGuid.ToString(),
                                sequenceId,
                                i,
                                numChunks,
                                xml.ToString(start, count)
                                )
                            );
                        // The start advances by the full chunk size, not by count. This is
                        // harmless only because the loop ends after the clamped chunk.
                        start += Tracing.CdfMaxTraceLength - HeaderLength;
                    }
                }
            }
        }

        /// <summary>
        /// This looks up a non-public instance method named IsEnabled on the runtime type of the
        /// trace object. The method must match TraceIsEnabled, that is (int, int) returning bool,
        /// or CreateDelegate throws and null is returned. It also returns null when no such method
        /// exists. A null trace causes a NullReferenceException, which is caught and also yields
        /// null.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We do mean to catch all exceptions!")]
        public static TraceIsEnabled GetIsEnabledDelegate(object trace)
        {
            try
            {
                MethodInfo isEnabled = trace.GetType().GetMethod("IsEnabled", BindingFlags.NonPublic | BindingFlags.Instance);
                if (isEnabled != null)
                {
                    return (TraceIsEnabled)Delegate.CreateDelegate(typeof(TraceIsEnabled), trace, isEnabled);
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine("Failed to obtain the IsEnabled method:" + e);
                return null;
            }
            return null;
        }
    }
}
