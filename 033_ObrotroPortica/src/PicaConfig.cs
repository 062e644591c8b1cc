using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.Win32;

using Obrotro.Utils.COMServer;
using Interop.PicaRuntime;
using Obrotro.Portica.Configuration;
using Obrotro.Portica.EventLogger;
using Obrotro.Utils.Diagnostics;
using FunctionTrace = Obrotro.Utils.Diagnostics.FunctionTrace;
using FunctionTraceLevel = Obrotro.Utils.Diagnostics.FunctionTraceLevel;

namespace Obrotro.Portica
{
    /// <summary>
    /// This class implements the IPicaConfig interface and contains calls from IPicaConfig.cs (MIDL generated interface).
    /// It does the work for COM+ configuration call and delegates the calls to the winstation driver via ioctl calls.
    /// </summary>
    [
     ComVisible(true),
     ProgId("Portica.PicaConfig"),
     CLSCompliant(false),
     ClassInterface(ClassInterfaceType.None),
     Guid("EFFFADEC-69AE-4CDB-86AF-4FA2B53C5CA5")
    ]
    public class PicaConfig : ComObject, IPicaConfig
    {
        /// <summary>
        /// Event id written when a configuration value could not be read
        /// </summary>
        private const long GetValueFailedEventId = 9031;

        /// <summary>
        /// HRESULT E_INVALIDARG
        /// </summary>
        private const int E_INVALIDARG = unchecked((int)0x80070057);

        /// <summary>
        /// HRESULT E_FAIL
        /// </summary>
        private const int E_FAIL = unchecked((int)0x80004005);

        /// <summary>
        /// A reference to the configuration manager singleton
        /// </summary>
        private ConfigurationManager m_configMgr;

        /// <summary>
        /// A reference to the instance of the event logger
        /// </summary>
        private Win32EventLogger m_eventLogger;

        /// <summary>
        /// Constructor
        /// </summary>
        public PicaConfig()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Short);

            // get the singleton instance
            m_configMgr = Single<ConfigurationManager>.instance;

            // create the event logger
            m_eventLogger = new Win32EventLogger("Obrotro ICA Service");

            ft.Exit();
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~PicaConfig()
        {
            m_configMgr = null;
        }

        /// <summary>
        /// This call either uses the driver ioctl calls or the COM+ catalog to get the size of a configuration element.
        /// The managed delegates perform required COM+ or unmanaged ioctl calls to get the value size.
        /// </summary>
        public void GetValueSize (string name, out uint size)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Short, "Name:{0}", name);

            try
            {
                size = 0;

                // Out parameters must be definitely assigned before the call can pass them by ref,
                // so size starts at 0; on failure the caller still receives 0 alongside the
                // COMException.
                Status status = m_configMgr.GetValueSize(name, ref size);
                // PVT_ERROR is passed only to name the expected type in the message if the status
                // is IncorrectType; size queries have no real expected type.
                ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_ERROR);
            }
            finally
            {
                ft.Exit();
            }
        }

        /// <summary>
        /// This call either uses the driver ioctl calls or the COM+ catalog to get the value type of a configuration element.
        /// The managed delegates perform required COM+ or unmanaged ioctl calls to get the value size.  
        /// </summary>
        public void GetValueType (string name, out uint type)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Short, "Name:{0}", name);

            try
            {
                type = 0;

                // type also receives the raw ValueType number that ThrowIfFailed casts back when
                // building a type-mismatch message.
                Status status = m_configMgr.GetValueType(name, ref type);
                ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_ERROR);
            }
            finally
            {
                ft.Exit();
            }
        }

        /// <summary>
        /// This call either uses the ioctl or the COM+ catalog to get boolean configuration values from the Portica runtime.
        /// The managed delegates perform required COM+ or unmanaged ioctl calls to get the value.  
        /// </summary>
        public void GetBoolValue (string name, out bool value)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Short, "Name:{0}", name);

            try
            {
                // Seeded so that a missing or failed lookup leaves a defined value before the
                // exception is thrown.
                value = false;

                Status status = m_configMgr.GetBoolValue(name, ref value);
                ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_BOOLEAN);
            }
            finally
            {
                ft.Exit();
            }
        }

        /// <summary>
        /// This call either uses the ioctl or the COM+ catalog to get DWORD configuration values from the Portica runtime.
        /// The managed delegates perform required COM+ or unmanaged ioctl calls to get the value.
        /// </summary>
        public void GetNumberValue (string name, out uint value)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Short, "Name:{0}", name);

            try
            {
                value = 0;

                Status status = m_configMgr.GetNumberValue(name, ref value);
                ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_NUMBER);
            }
            finally
            {
                ft.Exit();
            }
        }

        /// <summary>
        /// This call either uses the ioctl or the COM+ catalog to get string configuration values from the Portica runtime.
        /// The managed delegates perform required COM+ or unmanaged ioctl calls to get the value.
        /// </summary>
        public void GetStringValue (string name, out string value)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Short, "Name:{0}", name);

            try
            {
                value = "";

                Status status = m_configMgr.GetStringValue(name, ref value);
                ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_STRING);
            }
            finally
            {
                ft.Exit();
            }
        }

        /// <summary>
        /// This call either uses the ioctl or the COM+ catalog to get MULTI_SZ configuration values from the Portica runtime.
        /// The managed delegates perform required COM+ or unmanaged ioctl calls to get the value.
        /// </summary>
        public void GetMultiStringValue (string name, out string value)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Short, "Name:{0}", name);

            try
            {
                // A MULTI_SZ value is returned through a single string, so the caller must split
                // it using whatever separator the configuration manager applies.
                value = "";

                Status status = m_configMgr.GetMultiStringValue(name, ref value);
                ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_MULTISTRING);
            }
            finally
            {
                ft.Exit();
            }
        }

        /// <summary>
        /// This call either uses the ioctl or the COM+ catalog to get REG_BINARY configuration values from the Portica runtime.
        /// The managed delegates perform required COM+ or unmanaged ioctl calls to get the value.
        /// </summary>
        public void GetBinaryValue (string name, ref byte[] value)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Short, "Name:{0}", name);

            try
            {
                // The array is passed by ref without being reset first, so the buffer the caller
                // supplied is handed straight to the configuration manager.
                Status status = m_configMgr.GetBinaryValue(name, ref value);
                ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_BINARY);
            }
            finally
            {
                ft.Exit();
            }
        }

        /// <summary>
        /// This call either uses the ioctl or the COM+ catalog to get policy existence from the Portica runtime.
        /// The managed delegates perform required COM+ or unmanaged ioctl calls to get the value.
        /// </summary>
        public void GetPolicyState (string name, out uint state)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Short, "Name:{0}", name);

            try
            {
                state = 0;
                // notconfigured is the starting value, so if the lookup leaves policyState
                // untouched the caller receives that state's numeric value.
                Obrotro.Portica.Configuration.PolicyState policyState = Obrotro.Portica.Configuration.PolicyState.notconfigured;

                Status status = m_configMgr.GetPolicyState(name, ref policyState);
                // The state is copied out before ThrowIfFailed runs, so whatever policyState holds
                // is already in the out parameter when an exception is raised.
                state = (uint) policyState;
                ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_POLICY);
            }
            finally
            {
                ft.Exit();
            }
        }

        /// <summary>
        /// This call either uses the ioctl or the COM+ catalog to get DWORD configuration values from the Portica runtime.
        /// The managed delegates perform required COM+ or unmanaged ioctl calls to get the value.
        /// </summary>
        public void GetDynamicNumber64Value (string name, out ulong value)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Short, "Name:{0}", name);
            
            try
            {
                value = 0;

                // Unlike the other getters this call uses out rather than ref, so the zero above
                // is overwritten by whatever the manager assigns.
                Status status = m_configMgr.GetDynamicNumber64Value(name, out value);
                ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_UINT64);
            }
            finally
            {
                ft.Exit();
            }
        }

        /// <summary>
        /// This call uses the COM+ catalog to get the child element names within a configuration element node.
        /// This is to be used with configuration system, until there is a need for atomic reads.
        /// </summary>
        public void GetChildNames (string name, out string childNames)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Short, "Name:{0}", name);

            try
            {
                childNames = "";
                // Child names come back as one string, in the same form the manager writes them,
                // not as an array.
                Status status = m_configMgr.GetChildNames(name, ref childNames);
                ThrowIfFailed(status, name, Obrotro.Portica.Configuration.ValueType.PVT_ERROR);
            }
            finally
            {
                ft.Exit();
            }
        }

        /// <summary>
        /// This function throws a COM Exception if relevant.
        /// Logs an event if an error is encountered.
        /// </summary>
        private void ThrowIfFailed(Status status, string name, Obrotro.Portica.Configuration.ValueType expectedType)
        {
            string message;
            // Logging and throwing are decided separately: this switch only picks what reaches the
            // event log, and the if chain below picks the HRESULT. Success and ValueNotFound are
            // never logged; every other status, including IncorrectType, writes a warning.
            switch (status)
            {
                case Status.Success:
                    break;

                case Status.ValueNotFound:
                    // if we can't find registry entry then no logging necessary as installer wouldn't create the
                    // reg entry if there is problem with installation.
                    break;

                default:
                    // unknown error, log the failure
                    // We need to log this event.
                    Trace.WriteLine(string.Format("Obrotro.Portica.PicaConfig.ThrowIfFailed error accessing:{0} status:{1}",  name, status), "Error");
                    string[] args = new string[] { name, status.ToString() };
                    // The event arguments are the element name followed by the status name, in
                    // that order, matching GetValueFailedEventId.
                    this.m_eventLogger.WriteEvent(GetValueFailedEventId, args, EventLogEntryType.Warning);
                    break;
            }

            // A missing element maps to E_INVALIDARG so callers can tell a bad name apart from a
            // read failure, which gets E_FAIL.
            if (status == Status.ValueNotFound)
            {
                message = "Could not find the element: " + name;
                throw new COMException(message, E_INVALIDARG);
            }
            else if (status == Status.IncorrectType)
            {
                // uint.MaxValue marks the type as unknown if the lookup below never writes it.
                uint rawType = uint.MaxValue;

                // try to find what the actual type of the element is to improve the error message
                Status typeStatus = this.m_configMgr.GetValueType(name, ref rawType);

                if (Status.Success == typeStatus)
                {
                    // The cast does not check range, so a number outside ValueType prints as the
                    // bare number in the message.
                    Configuration.ValueType actualType = (Configuration.ValueType)rawType;
                    message = "Unexpected type " + expectedType.ToString() + " for requested element: " + name + ". " +
                        "Actual type is: " + actualType.ToString();
                }
                else
                {
                    message = "Unexpected type " + expectedType.ToString() + " for requested element: " + name + ". " +
                        "Actual type could not be determined.";
                }

                throw new COMException(message, E_FAIL);
            }
            // Catchall for all other non-success errors
            else if (status != Status.Success)
            {
                message = "Error retrieving value for: " + name;
                throw new COMException(message, E_FAIL);
            }
        }
    }

    #region RestoreConsoleUtils
    /// <summary>
    /// This class contains methods used for the RestoreConsoleOnDisconnect policy.
    /// It was moved here from VDA, since it makes calls into the Portica VDI provider (PicaVDIProviders.dll).
    /// </summary>
    internal class RestoreConsolePolicy
    {
        /// <summary>
        /// Each of these returns true if the VM runs on the corresponding supported host (Xen, VMWare, HyperV).
        /// </summary>
        [DllImport("PicaVDIProviders.dll")]
        private static extern bool IsXenHostedVM();

        [DllImport("PicaVDIProviders.dll")]
        private static extern bool IsVMWareHostedVM();

        [DllImport("PicaVDIProviders.dll")]
        private static extern bool IsHyperVHostedVM();
        

        /// <summary>
        /// Return the state of this policy from the registry.
        /// Valid on XenApp, XenDesktop, and XenServer VMs.
        /// </summary>
        public static bool IsRestoreConsoleEnabled()
        {
            // This is the default 
            bool bIsEnabled = true;
            // check the registry entry to see if it Enabled (by default it is Disabled)
            bool bIsRestoreConsoleEnabled = false;

            FunctionTrace ft = FunctionTrace.Enter(
                                        MethodBase.GetCurrentMethod(),
                                        FunctionTraceLevel.Short);
            try
            {
                // A missing key or value leaves bIsRestoreConsoleEnabled false. A value whose type
                // is not a 32-bit integer makes the cast throw, which is caught below and also
                // leaves it false.
                RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\PortICA");
                if (key != null)
                {
                    object oRestoreConsoleEntry = key.GetValue("RestoreConsoleOnDisconnect");
                    if (oRestoreConsoleEntry != null)
                    {
                        int intRestoreConsoleEntry = (int)oRestoreConsoleEntry;
                        // Any nonzero DWORD counts as enabled, not just 1.
                        bIsRestoreConsoleEnabled = (intRestoreConsoleEntry == 0) ? false : true;
                    }
                }
            }
            catch (Exception e)
            {
                ft.Except(e);
            }

            try
            {
                // On a VM honour whether RestoreConsoleOnDisconnect is enabled/disabled
                //
                bIsEnabled = (IsVM() == true) ? bIsRestoreConsoleEnabled : true;
            }
            catch (Exception e)
            {
                ft.Except(e);
            }
            
            Trace.WriteLine(string.Format("Obrotro.Portica.PicaConfig.IsRestoreConsoleEnabled returning:{0}", bIsEnabled));
            
            return bIsEnabled;
        }
        /// <summary>
        /// Determine if the OS is a VM.
        /// </summary>
        /// <returns></returns>
        private static bool IsVM()
        {
            // are we a vm?
            bool bIsVM = IsXenHostedVM() || IsVMWareHostedVM() || IsHyperVHostedVM();

            Trace.WriteLine(string.Format("Obrotro.Portica.PicaConfig.IsVM bIsVM:{0}", bIsVM));

            return bIsVM;
        }
    }
    #endregion RestoreConsoleUtils
}
