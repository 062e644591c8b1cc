/*
 * Runs an out-of-process COM server through one lazily created Server instance, which owns a list
 * of class factories and a table of live objects keyed by ID. Initialize sets up a multithreaded
 * COM apartment and process-wide security. Install and Uninstall write or delete the AppID
 * registry key and pass the same call on to every registered factory. Start registers each
 * factory's class object and then resumes them. Stop suspends them, disconnects every tracked
 * object, revokes the factories and waits until the counter kept by Lock and Unlock reaches zero.
 * Factories must be registered before Install or Start to take part.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Obrotro.Utils.COMServer
{
    public class Server
    {
        /// <summary>
        /// Changed only through Interlocked calls in Lock and Unlock, and read atomically by
        /// ServerLockCount, which Stop polls.
        /// </summary>
        int m_ServerLocks;
        /// <summary>
        /// 0 means stopped and 1 means running; Start and Stop flip it with CompareExchange, so a
        /// repeated call finds the wrong value and does nothing.
        /// </summary>
        int m_runningFlag;
        List<ClassFactory> m_classFactories;
        /// <summary>
        /// Maps object ID to an IUnknown pointer; every access locks the dictionary itself, so
        /// AddObject, DeleteObject, ObjectCount and DisconnectObjects do not race.
        /// </summary>
        Dictionary<long, IntPtr> m_objects;

        static Server m_instance = null;

        /// <summary>
        /// Builds the instance on first access; after release() the next access builds a fresh
        /// Server with empty factory and object lists.
        /// </summary>
        public static Server instance
        {
            get
            {
                if (m_instance == null)
                {
                    m_instance = new Server();
                }
                return m_instance;
            }
        }

        public static void release()
        {
            m_instance = null;
        }

        Server()
        {
            Diagnostics.FunctionTrace ft = Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            m_runningFlag = 0;
            m_ServerLocks = 0;
            m_classFactories = new List<ClassFactory>();
            m_objects = new Dictionary<long, IntPtr>();
            ft.Exit();
        }

        ~Server()
        {
            Ole32.CoUninitialize();
        }

        // Objects registering as an out-of-process server need to call Initialize
        public bool Initialize(Guid AppId)
        {
            Diagnostics.FunctionTrace ft = Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool retval = false;
            GCHandle gcAppId;
            // With an empty Guid, no AppID is passed and EOAC_NONE is used; otherwise the Guid is
            // pinned and its address passed with EOAC_APPID, so CoInitializeSecurity takes its
            // first argument as a pointer to that AppID.
            EOLE_AUTHENTICATION_CAPABILITIES eac = EOLE_AUTHENTICATION_CAPABILITIES.EOAC_NONE;
            IntPtr pAppId = IntPtr.Zero;
            if (AppId != Guid.Empty)
            {
                eac = EOLE_AUTHENTICATION_CAPABILITIES.EOAC_APPID;
                gcAppId = GCHandle.Alloc(AppId, GCHandleType.Pinned);
                pAppId = gcAppId.AddrOfPinnedObject();
            }
            // This uses packet-level authentication and identify-level impersonation, and -1 lets
            // COM choose the authentication services. On failure CoInitializeSecurity is skipped and
            // false is returned.
            // Only a negative HRESULT counts as failure, so S_FALSE still yields true.
            int hr = Ole32.CoInitializeEx(IntPtr.Zero, (uint)COINIT.COINIT_MULTITHREADED);
            if (hr < 0)
            {
                System.Diagnostics.Trace.WriteLine(String.Format("Server CoInitializeEx:{0:x}", hr), "Error");
            }
            else
            {
                // Runs only if CoInitializeEx succeeded.
                hr = Ole32.CoInitializeSecurity(pAppId, -1, IntPtr.Zero, IntPtr.Zero,
                    RPC_C_AUTHN_LEVEL.RPC_C_AUTHN_LEVEL_PKT, RPC_C_IMP_LEVEL.RPC_C_IMP_LEVEL_IDENTIFY, IntPtr.Zero, eac, IntPtr.Zero);
                if (hr < 0)
                {
                    System.Diagnostics.Trace.WriteLine(String.Format("Server CoInitializeSecurity:{0:x}", hr), "Error");
                }
                else
                {
                    retval = true;
                }
            }

            ft.Exit();
            return retval;
        }

        public void RegisterFactory(ClassFactory factory)
        {
            Diagnostics.FunctionTrace ft = Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            m_classFactories.Add(factory);
            ft.Exit();
        }

        // Tracks active object IDs so they can be disconnected when the server is stopped.
        public int AddObject(ComObject obj)
        {
            Diagnostics.FunctionTrace ft = Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod(), Diagnostics.FunctionTraceLevel.Full, "objId:{0}", obj.ID);
            int result = 0;
            // Get the IUnknown pointer for the object; the finally block below releases it again,
            // including when the insert fails.
            IntPtr punk = Marshal.GetIUnknownForObject(obj);
            lock (m_objects)
            {
                if (IntPtr.Zero != punk)
                {
                    try 
                    {
                        // Dictionary.Add throws ArgumentException if the ID is already tracked, so
                        // IDs must be unique.
                        m_objects.Add(obj.ID, punk);
                    }
                    finally
                    {
                        Marshal.Release(punk);
                    }
                }
                // Returns the new table size; with two objects tracked, adding a third returns 3.
                result = m_objects.Count;
            }
            ft.Exit();
            return result;
        }

        // Tracks active object IDs so they can be disconnected when the server is stopped.
        public int DeleteObject(long id)
        {
            Diagnostics.FunctionTrace ft = Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod(), Diagnostics.FunctionTraceLevel.Full, "objId:{0}", id);
            int result;
            lock (m_objects)
            {
                // Removing an unknown ID changes nothing; the count is still returned.
                m_objects.Remove(id);
                ft.Exit();
                result = m_objects.Count;
            }
            return result;
        }

        public int ObjectCount
        {
            get
            {
                int result;
                lock (m_objects)
                {
                    result = m_objects.Count;
                }
                return result;
            }
        }

        // Disconnects all tracked objects.
        void DisconnectObjects()
        {
            Diagnostics.FunctionTrace ft = Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod(), Diagnostics.FunctionTraceLevel.Full);
            long[] keys = null;
            lock (m_objects)
            {
                // The keys are copied under the lock so the loop below does not enumerate the
                // dictionary while AddObject or DeleteObject change it.
                keys = new long[m_objects.Count];
                m_objects.Keys.CopyTo(keys, 0);
            }

            foreach (long key in keys)
            {
                IntPtr pUnknown = IntPtr.Zero;
                lock (m_objects)
                {
                    // Each key is looked up again under the lock because DeleteObject may have
                    // removed it after the copy.
                    if (m_objects.TryGetValue(key, out pUnknown))
                    {
                        ft.Log(Diagnostics.FunctionTraceLevel.Full, "Disconnect object ID:{0} Unknown:{1:x}", key, pUnknown);
                        int hr = Ole32.CoDisconnectObject(pUnknown, 0);
                        // A failed disconnect is only logged; the loop goes on to the remaining
                        // objects.
                        if (hr != Ole32.S_OK)
                        {
                            ft.Log(Diagnostics.FunctionTraceLevel.Short, "Error:{0:x} Interface:{1:x}", hr, pUnknown);
                        }
                    }
                }
            }
            ft.Exit();
        }

        public int Lock()
        {
            Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod(), Diagnostics.FunctionTraceLevel.Full, "Locks:{0}", m_ServerLocks);
            // Returns the count after the change: from 0, Lock returns 1 and a matching Unlock
            // returns 0. The traced value is read before the change.
            return System.Threading.Interlocked.Increment(ref m_ServerLocks);
        }

        public int Unlock()
        {
            Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod(), Diagnostics.FunctionTraceLevel.Full, "Locks:{0}", m_ServerLocks);
            return System.Threading.Interlocked.Decrement(ref m_ServerLocks);
        }

        public int ServerLockCount
        {
            get
            {
                // Comparing with 0 and writing 0 never changes the value, so this is an atomic
                // read.
                return System.Threading.Interlocked.CompareExchange(ref m_ServerLocks, 0, 0);
            }
        }

        public void Install(ComInstaller comInstall)
        {
            Diagnostics.FunctionTrace ft = Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // The AppID key is written only for a service-hosted server; the factories below are
            // installed either way.
            if (!String.IsNullOrEmpty(comInstall.ServiceName))
            {
                // Format "B" gives the Guid in braces, so the key reads AppID\{...}.
                String AppId = "AppID\\" + comInstall.AppId.ToString("B");
                RegistryKey key = Registry.ClassesRoot.CreateSubKey(AppId);
                if (!String.IsNullOrEmpty(comInstall.AppName))
                {
                    // The AppName becomes the key's default value.
                    key.SetValue("", comInstall.AppName);
                }
                key.SetValue("LocalService", comInstall.ServiceName);
                key.SetValue("ServiceParameters", "");
                key.SetValue("AuthenticationLevel", (uint)comInstall.AuthnLevel);
                if (comInstall.LaunchPermission != null)
                {
                    key.SetValue("LaunchPermission", comInstall.LaunchPermission);
                }
                if (comInstall.AccessPermission != null)
                {
                    key.SetValue("AccessPermission", comInstall.AccessPermission);
                }
            }
            
            foreach (ClassFactory f in m_classFactories)
            {
                f.Install(comInstall.AppPath, comInstall.AppId, comInstall.AppName);
            }
            ft.Exit();
        }

        public void Uninstall(Guid appId)
        {
            Diagnostics.FunctionTrace ft = Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Delete AppID registry key inlc. subkeys.
            String AppId = "AppID\\" + appId.ToString("B");
            try
            {
                // Any exception other than ArgumentException propagates and skips uninstalling the
                // factories.
                Registry.ClassesRoot.DeleteSubKeyTree(AppId);
            }
            catch (ArgumentException)
            {   // The subkey to be deleted might already be removed. The ArgumentException is thrown.
                // At this moment don't consider it as an error and just ignore it.
            }


            foreach (ClassFactory f in m_classFactories)
            {
                f.Uninstall();
            }
            ft.Exit();
        }

        public void Start()
        {
            Diagnostics.FunctionTrace ft = Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // CompareExchange returns the old value; 0 means this call switched the flag to
            // running and must do the registration.
            if ((0 == System.Threading.Interlocked.CompareExchange(ref m_runningFlag, 1, 0)))
            {
                foreach (ClassFactory f in m_classFactories)
                {
                    f.RegisterClassObject();
                }
                // Called once, after every factory has registered its class object.
                ClassFactory.ResumeClassObjects();
            }
            else
            {
                ft.Log("Server is already running...skipping start processing.");
            }
            ft.Exit();
        }

        public void Stop()
        {
            Diagnostics.FunctionTrace ft = Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            if ((1 == System.Threading.Interlocked.CompareExchange(ref m_runningFlag, 0, 1)))
            {
                // Order here: suspend the class objects, disconnect tracked objects, then revoke
                // each factory before waiting on the lock count.
                ClassFactory.SuspendClassObjects();
                DisconnectObjects();
                foreach (ClassFactory f in m_classFactories)
                {
                    f.RevokeClassObject();
                }

                // Wait for any woindows marshaling to occur for proper work with surrogate
                // servers.
                while (ServerLockCount > 0)
                {
                    ft.Log(Diagnostics.FunctionTraceLevel.Full, "Server lock count={0}, waiting for it to hit 0.", ServerLockCount);
                    // Polls every 500 ms with no timeout, so Stop blocks until every Lock has a
                    // matching Unlock; with a count of 2 it loops until Unlock has run twice.
                    System.Threading.Thread.Sleep(500);
                }
            }
            else
            {
                ft.Log("Server has already been stopped...skipping processing.");
            }
            ft.Exit();
        }
    }
}
