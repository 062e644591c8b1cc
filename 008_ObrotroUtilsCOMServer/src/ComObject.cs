namespace Obrotro.Utils.COMServer
{
    using System.Linq;
    using System.Threading;
    using System.Runtime.InteropServices;


    /// <summary>
    /// Use derived from this type to provide COM lifetime support (Server.instance.exitOnLastInstance) and 
    /// auto registration of instances with the Server for cleanup management when the Server is disposed.
    /// 
    /// Derive type from the .NET base object class to support IDispatch via the Visible=false parameter.
    /// Note: On reflection for method names this base object class only exposes the ToString method for IDispatch, so all interfaces exposed via 
    /// IDispach must be derived directly from the object class directly.
    /// </summary>
    [ComVisible(false)]
    public class ComObject
    {
        // support for getting IDs associated with objects
        private static long m_nextObjectId = 0;
        private long m_objectId;

        /// <summary>
        /// ID generated for this object for tracing/debugging
        /// </summary>
        public long ID
        {
            get { return m_objectId; }
        }

        /// <summary>
        /// Construct a new object and register it with the COM server for cleanup management.
        /// </summary>
        public ComObject()
        {
            // Interlocked keeps IDs unique across threads; the first object gets 1, so 0 never
            // identifies a live object.
            m_objectId = Interlocked.Increment(ref m_nextObjectId);
            // Every instance registers itself with the server on construction, which keeps it
            // reachable from the server until removed.
            Server.instance.AddObject(this);
        }

        /// <summary>
        /// Destructor to unregister this object from the server's objects stack.
        /// </summary>
        ~ComObject()
        {
            // Runs on the finalizer thread at an unpredictable time, so the server's object list
            // may keep an ID after the object is unusable.
            Server.instance.DeleteObject(m_objectId);
        }
    }
}
