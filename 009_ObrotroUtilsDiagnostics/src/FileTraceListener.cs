#region using

using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

#endregion using

namespace Obrotro.Utils.Diagnostics
{
    /// <summary>
    /// FileTraceListener class, extends Trace Listener to write to text files.
    /// </summary>
    public class FileTraceListener : TraceListener
    {
        /// <summary>
        /// Its trailing digit gives level 5 to writes made with no category.
        /// </summary>
        private const string DefaultCategory = "Trace5";

        /// <summary>
        /// The stream and writer stay null if creation fails, and every write method then does
        /// nothing.
        /// </summary>
        private FileStream m_file;
        private StreamWriter m_log;
        private uint m_maxLevel = 9;

        /// <summary>
        /// A public constructor of the FileTraceListener class.
        /// </summary>
        /// <param name="logname">The file name for the log.</param>
        /// <param name="level">The maximum level of trace to write.</param>
        public FileTraceListener(string logname, uint level)
            : base()
        {
            // The level is set before the file is opened, so it is in place even if opening fails.
            m_maxLevel = level;
            CreateLog(logname);
        }

        /// <summary>
        /// For example, "svc.log" becomes "&lt;temp&gt;svc_2024-01-31_13-05-09.log". A name with no
        /// dot, or whose only dot is the first character, gets ".log".
        /// </summary>
        private void CreateLog(string logname)
        {
            string ext = ".log";
            int index = logname.LastIndexOf('.');
            // Requiring index > 0 keeps a leading-dot name such as ".trace" whole, so it gets
            // ".log" added rather than an empty stem.
            if (index > 0) 
            {
                ext = logname.Substring(index);
                logname = logname.Substring(0, index);
            }

            // The time to the second is in the name, so each run gets a new file. Two listeners
            // created in the same second with the same name would collide.
            string path = string.Format("{0}_{1:yyyy-MM-dd}_{1:HH-mm-ss}{2}",
                                        Path.Combine(Path.GetTempPath(), logname), DateTime.Now, ext);
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Short,
                                            "Path{0}:", path);
            try
            {
                // FileMode.Create truncates any existing file. FileShare.Read lets other readers
                // open the log while it is being written.
                m_file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                m_log = new StreamWriter(m_file);
            }
            catch (Exception e)
            {
                trace.Except(e);

                // The failure is traced and swallowed, so the listener is still built but writes
                // nothing.
                if (m_log != null)
                {
                    m_log.Dispose();
                }

                if (m_file != null)
                {
                    m_file.Dispose();
                }
            }
            // Exit is called on both paths so the tracer is returned to the pool even when opening
            // fails.
            trace.Exit();
        }

        /// <summary>
        /// A wrapper of Write to keep compatible with TraceListener class.
        /// </summary>
        /// <param name="message">A message to write.</param>
        public override void WriteLine(string message)
        {
            // The category "Trace" has no digit, so it counts as level 0 and is always written.
            WriteLine(message, "Trace");
        }

        /// <summary>
        /// A wrapper of Write to keep compatible with TraceListener class.
        /// </summary>
        /// <param name="message">A message to write.</param>
        /// <param name="category">A category of the message.</param>
        public override void WriteLine(string message, string category)
        {
            if (m_log != null)
            {
                if (category == null || category.Length == 0)
                {
                    category = DefaultCategory;
                }

                int level = 0;
                char digit = category[category.Length - 1];
                if (char.IsDigit(digit))
                {
                    // Converts the ASCII digit to its value, for example '7' becomes 7.
                    level = digit - '0';
                }

                // A negative int is compared with a uint here, so both operands are widened to
                // long and the comparison works.
                if (level <= m_maxLevel)
                {
                    // Line format is thread id in hex, width 4, then the timestamp, the category
                    // right-aligned to 8, then the message.
                    m_log.WriteLine("[{0,4:x}] {1,18} {2,8}: {3}",
                                    Thread.CurrentThread.ManagedThreadId,
                                    DateTime.Now.ToString("MM/dd HH:mm:ss:fff"),
                                    category, message);

                    // Flushing after every line keeps the file current if the process ends
                    // abruptly, at the cost of one disk write per message.
                    m_log.Flush();
                }
            }
        }

        /// <summary>
        /// Writes a message to the log file.
        /// </summary>
        /// <param name="message">A message to write.</param>
        public override void Write(string message)
        {
            if (m_log != null)
            {
                // Written with no category, level filter or line break.
                m_log.Write(message);
                m_log.Flush();
            }
        }

        /// <summary>
        /// Write a classified message to the log file.
        /// </summary>
        /// <param name="message">A message to write.</param>
        /// <param name="category">A category of the message.</param>
        public override void Write(string message, string category)
        {
            if (m_log != null)
            {
                if (category == null || category.Length == 0)
                {
                    category = DefaultCategory;
                }

                int level = 0;
                char digit = category[category.Length - 1];
                if (char.IsDigit(digit))
                {
                    level = digit - '0';
                }

                if (level <= m_maxLevel)
                {
                    // No line break is appended; callers must supply their own.
                    m_log.Write(category + ":\t" + message);
                    m_log.Flush();
                }
            }
        }
    }
}
