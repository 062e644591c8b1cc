using System.Security.AccessControl;
using System.Threading;
using Obrotro.Euem.Sems.Library;

namespace Obrotro.Euem.Sems.Service.SystemIntegrationClasses
{
    /// <summary>Named Windows events: opens the event, creating it with the given security if it does not exist.</summary>
    public class Win32EventSupport : INamedEventSupport
    {
        public EventWaitHandle OpenWindowsEvent(string lpName, EventWaitHandleSecurity eventSecurity)
        {
            bool createdNew;
            return new EventWaitHandle(false, EventResetMode.ManualReset, lpName, out createdNew, eventSecurity);
        }
    }
}
