using System.Threading;
using System.Security.AccessControl;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>Provides access to named Windows events.</summary>
    public interface INamedEventSupport
    {
        /// <summary>
        /// Opens an existing named Windows event with the given security.
        /// </summary>
        EventWaitHandle OpenWindowsEvent(string lpName, EventWaitHandleSecurity eventSecurity);
    }
}
