/*
 * Adapts a Trace to IComPluginTrace, forwarding both message overloads unchanged to TraceMsg, so
 * the plugin and license query log through this interface.
 */
using Obrotro.Diagnostics;

namespace Obrotro.Euem.Sems.Plugins
{
    public interface IComPluginTrace
    {
        void Trace(string msg);
        void Trace(string msg, params object[] arguments);
    }

    public class ComPluginTrace : IComPluginTrace
    {
        private Trace cdfTrace;

        public ComPluginTrace(Trace cdfTrace)
        {
            this.cdfTrace = cdfTrace;
        }

        public void Trace(string msg)
        {
            this.cdfTrace.TraceMsg(msg);
        }

        public void Trace(string msg, params object[] arguments)
        {
            this.cdfTrace.TraceMsg(msg, arguments);
        }
    }
}
