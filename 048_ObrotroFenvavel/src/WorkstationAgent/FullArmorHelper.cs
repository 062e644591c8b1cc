/*
 * Drives group policy work on a workstation agent from a shared worker state cache, which
 * Initialize must set before any method that reads it is called. TriggerPolicyEvaluation runs only
 * when the cache's farm flag is set. It reads a DLL path from the local machine registry, loads
 * that DLL, looks up an exported entry point, calls it through a delegate and frees the library,
 * turning any failure into a warning event instead of an exception. The other methods clear or
 * write policy filter input values under registry keys, logging and swallowing exceptions raised
 * inside them.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;
using Obrotro.Fenvavel.DorraZo;
using Obrotro.FENVAVEL.EventLog;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    public class FullArmorHelper
    {
        /// <summary>
        /// Matches the exported entry point's signature: a 32-bit flag and a token handle in, and a
        /// 32-bit status out where 0 means success, as the check after the call assumes.
        /// </summary>
        internal delegate Int32 DllRsopInvoker(Int32 dwFlags, IntPtr hToken);

        [DllImport("Kernel32.dll")]
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal static extern IntPtr LoadLibrary([In] string lpFileName);

        [DllImport("Kernel32.dll", CharSet = CharSet.Ansi)]
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal static extern IntPtr GetProcAddress([In] IntPtr hModule, [In] string lpProcName);

        [DllImport("Kernel32.dll")]
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal static extern IntPtr FreeLibrary([In] IntPtr hModule);
  
        /// <summary>
        /// Shared by the static methods and null until Initialize runs, so TriggerPolicyEvaluation
        /// and PurgeMachineFilterInputValues throw NullReferenceException if called first.
        /// </summary>
        static private IWorkerStateCache workerStateCache;

        public static void Initialize(IWorkerStateCache cache)
        {
            workerStateCache = cache;
        }

        public static unsafe void TriggerPolicyEvaluation()
        {
            // Declared outside the try so the finally block can tell whether LoadLibrary succeeded
            // and free only a loaded module.
            IntPtr cseClientModule = IntPtr.Zero;
            string cseClientDllPath = null;

            Log.TraceMsg("=========>>>>> Entering TriggerPolicyEvaluation");

            if ( workerStateCache.FullArmorFarm )
            {
                try
                {
                    IRegistryKey key;
                    string regValueName;
                    
                    try
                    {
                        // "regValueName" represents the final part of the registry key path that 
                        // points to the "CseClientDllName" value.

                        key = (new Win32Registry()).LocalMachine;
                        // The path splits into four segments: the first three are opened one by
                        // one below LocalMachine and the last is the value name, so the loop runs
                        // keyNames.Length - 1 = 3 times.
                        string[] keyNames = ( "Software\\Obrotro\\GroupPolicy\\CseClientDllName".Split('\\') );
                        regValueName = keyNames.Last( );

                        int keyNamesLength = keyNames.Length - 1;
                        int j;
                        for( j=0; j < keyNamesLength; j++ )
                        {
                            key = key.OpenSubkey( keyNames[j] );
                        }

                        cseClientDllPath = (String) key.GetValue( regValueName );
                    }
                    catch
                    {
                        // Any failure in the key walk or the cast, such as a missing key, is
                        // replaced by a generic exception, which the outer catch turns into a
                        // warning event with this message.
                        Log.TraceMsg("Failed to read location of Client Side Extension DLL");
                        throw (new Exception("Failed to get path of Client-side extension DLL"));
                    }

                    Log.TraceMsg("Location of CSE Client DLL is {0}", cseClientDllPath);

                    // LoadLibrary reports failure by returning IntPtr.Zero rather than throwing,
                    // hence the explicit check.
                    cseClientModule = LoadLibrary(cseClientDllPath);

                    if ( cseClientModule == IntPtr.Zero )
                    {
                        Log.TraceMsg("LoadLibrary error");
                        throw (new Exception("Failed to load Client-side extension DLL"));
                    }

                    Log.TraceMsg("Calling GetProcAddress");

                    IntPtr address = GetProcAddress(cseClientModule, "ObrotroProcessGroupPolicy");

                    Log.TraceMsg("Calling RSOP Trigger procedure.");

                    // The delegate wraps the native function pointer and is only valid while the
                    // module stays loaded, so it must not outlive the finally block.
                    DllRsopInvoker rsopInvoker =
                        (DllRsopInvoker) Marshal.GetDelegateForFunctionPointer(address, typeof(DllRsopInvoker));

                    // A nonzero status is turned into an exception so it shares the warning path
                    // below.
                    Int32 errorStatus = rsopInvoker(1, IntPtr.Zero);

                    if (errorStatus != 0)
                    {
                        Log.TraceMsg("ObrotroProcessGroupPolicy returned error {0}", errorStatus); 
                        throw (new Exception("Call to ObrotroProcessGroupPolicy failed"));
                    }
                }
                catch (Exception e)
                {
                    // Failures reach the event log as a warning carrying only the exception's
                    // message; nothing is rethrown to the caller.
                    workerStateCache.EventLogManager.DetectedWarning(
                        "PolicyEvaluation",
                        MessageEnum.PolicyEvaluationFailed,
                        e.Message);
                }
                finally
                {
                    // Runs on success and failure alike, releasing the module loaded above.
                    if (cseClientModule != IntPtr.Zero)
                    {
                        FreeLibrary(cseClientModule);
                    }
                }
            }
            else
            {
                Log.TraceMsg("TriggerPolicyEvaluation: not in a FullArmor Farm; nothing to do.");
            }

            Log.TraceMsg("Returning from TriggerPolicyEvaluation");
        }

        public static void PurgeMachineFilterInputValues()
        {
            // The cache's RegistryKey is optional; without it there is nothing to purge.
            if (workerStateCache.RegistryKey != null)
            {
                try
                {
                    Log.TraceMsg("Purging Machine Policy Filter Input Values");

                    // Opened writable because subkeys are deleted and created below; a missing
                    // Policy\Machine key leaves everything untouched.
                    using (IRegistryKey policyKey = workerStateCache.RegistryKey.OpenSubkey("Policy\\Machine", true))
                    {
                        if (policyKey != null)
                        {
                            // Deleting the whole tree and recreating the key is what empties it:
                            // afterwards PolicyInputValues exists with no values or subkeys.
                            policyKey.DeleteSubkeyTree("PolicyInputValues");
                            policyKey.CreateSubkey("PolicyInputValues");
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.TraceMsg("PurgeMachineFilterInputValues: exception thown: {0}", e);
                }
            }
            else
            { 
                Log.TraceMsg("PurgeMachineFilterInputValues: Virtual Desktop Agent key not present.");
            }
        }

        public static void PurgeSessionFilterInputValues(IRegistryKey policyKey, string sessionStr)
        {
            try
            {
                // Opened writable so the subkey tree under it can be deleted; a session without a
                // key is skipped.
                using (IRegistryKey session = policyKey.OpenSubkey(sessionStr, true))
                {
                    if (session != null)
                    {
                        // Opened only to test existence, so the delete runs only when the subkey
                        // is present; unlike the machine purge, the key is not recreated.
                        using (IRegistryKey subKeyList = session.OpenSubkey("PolicyInputValues"))
                        {
                            if (subKeyList != null)
                            {
                                session.DeleteSubkeyTree("PolicyInputValues");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.TraceMsg("PurgeSessionFilterInputValues: exception thown: {0}", e);
            }
        }

        public static void AddPolicyFilterValues(IRegistryKey targetKey, string name, object value)
        {
            try
            {
                // Any null argument skips the write and is logged instead; write errors are logged
                // by the catch, so callers never see an exception.
                if (targetKey != null && name != null && value != null)
                {
                    targetKey.SetValue(name, value);
                }
                else
                {
                    Log.TraceMsg("AddPolicyFilterValues: null parameter: key<{0}>, name<{1}>, value<{2}>",
                                new object[] { targetKey != null ? targetKey.ToString() : null, name, value });
                }
            }
            catch (Exception e)
            {
                Log.TraceMsg("AddPolicyFilterValues: Failed to add filter value: {0}", e);
            }
        }

        public static void AddPolicyFilterValues(IRegistryKey targetKey,
                                                 string name,
                                                 object value,
                                                 Microsoft.Win32.RegistryValueKind valueKind)
        {
            try
            {
                if (targetKey != null && name != null && value != null)
                {
                    // Same guards and logging as the two-argument overload; the only difference is
                    // that valueKind is passed on to SetValue with the value.
                    targetKey.SetValue(name, value, valueKind);
                }
                else
                {
                    Log.TraceMsg("AddPolicyFilterValues: null parameter: key<{0}>, name<{1}>, value<{2}>",
                                new object[] { targetKey != null ? targetKey.ToString() : null, name, value });
                }
            }
            catch (Exception e)
            {
                Log.TraceMsg("AddPolicyFilterValues: Failed to add filter value: {0}", e);
            }
        }        
    }
}
