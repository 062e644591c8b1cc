// Stand-in for the vendor's CDF tracing library (Obrotro.Diagnostics), which is not part of this
// project. Only the members that the project's code calls; every trace call writes a real line
// through System.Diagnostics.Trace, prefixed with the module name and the category.
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Globalization;

namespace Obrotro.Diagnostics
{
    /// <summary>Names a trace module; the name prefixes every line that the module writes.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TracingModuleAttribute : Attribute
    {
        public TracingModuleAttribute(string name, string guid)
        {
            Name = name;
            Guid = new Guid(guid);
        }

        public string Name { get; private set; }
        public Guid Guid { get; private set; }
    }

    /// <summary>Base of the modules' installer classes; it has nothing to install here.</summary>
    public class TraceModule : Installer
    {
    }

    public class Trace
    {
        public enum Category { Debug, CpcCde, Error, Warning, EntryExit }

        public enum SeverityLevel { Info }

        private readonly string m_module;

        public Trace(Type moduleType)
        {
            var attribute = (TracingModuleAttribute)Attribute.GetCustomAttribute(moduleType, typeof(TracingModuleAttribute));
            m_module = attribute != null ? attribute.Name : moduleType.Name;
        }

        /// <summary>The gate that tracing code asks for a category and level (looked up by reflection).</summary>
        protected bool IsEnabled(int category, int level)
        {
            return System.Diagnostics.Trace.Listeners.Count > 0;
        }

        public bool IsEnabled(Category category, Enum severity)
        {
            return IsEnabled((int)category, Convert.ToInt32(severity, CultureInfo.InvariantCulture));
        }

        protected void RecordTrace(Category category, Enum severity, string format, params object[] args)
        {
            Write(category.ToString(), args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args));
        }

        public void Assert(bool condition, string format, params object[] args)
        {
            if (!condition)
                RecordTrace(Category.Error, SeverityLevel.Info, "Assertion failed: " + format, args);
        }

        public void LogTrace(Category category, SeverityLevel severity, string message)
        {
            Write(category.ToString(), message);
        }

        public void TraceMsg(string message) { Write("Trace", message); }
        public void TraceMsg(string format, params object[] args) { RecordTrace(Category.Debug, SeverityLevel.Info, format, args); }
        public void TraceMsg1(string message) { Write("Trace1", message); }
        public void TraceMsg2(string message) { Write("Trace2", message); }
        public void TraceMsg3(string message) { Write("Trace3", message); }
        public void TraceMsg4(string message) { Write("Trace4", message); }
        public void TraceMsg5(string message) { Write("Trace5", message); }
        public void TraceMsg6(string message) { Write("Trace6", message); }
        public void TraceMsg7(string message) { Write("Trace7", message); }
        public void TraceMsg8(string message) { Write("Trace8", message); }
        public void TraceMsg9(string message) { Write("Trace9", message); }
        public void TraceEntryExit(string message) { Write("Entry", message); }
        public void TraceEntryExit5(string message) { Write("Entry5", message); }
        public void TraceEntryExit6(string message) { Write("Entry6", message); }
        public void TraceEntryExit7(string message) { Write("Entry7", message); }
        public void TraceEntryExit8(string message) { Write("Entry8", message); }
        public void TraceEntryExit9(string message) { Write("Entry9", message); }
        public void TracePrivate(string message) { Write("Private", message); }
        public void TracePrivate1(string message) { Write("Private1", message); }
        public void TracePrivate2(string message) { Write("Private2", message); }
        public void TracePrivate3(string message) { Write("Private3", message); }
        public void TracePrivate4(string message) { Write("Private4", message); }
        public void TracePrivate5(string message) { Write("Private5", message); }
        public void TracePrivate6(string message) { Write("Private6", message); }
        public void TracePrivate7(string message) { Write("Private7", message); }
        public void TracePrivate8(string message) { Write("Private8", message); }
        public void TracePrivate9(string message) { Write("Private9", message); }
        public void TraceErr(string message) { Write("Error", message); }

        private void Write(string category, string message)
        {
            System.Diagnostics.Trace.WriteLine(m_module + " [" + category + "] " + message);
        }
    }
}
