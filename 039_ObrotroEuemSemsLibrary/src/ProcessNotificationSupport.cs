using Obrotro.Euem.Sems.Library.Tracing;
using Obrotro.Euem.Sems.ComLibrary;

using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Globalization;
using System.Diagnostics;
using Microsoft.Win32;

namespace Obrotro.Euem.Sems.Library
{
    #region ProcessNotificationSupport
    /// <summary>
    /// See interface.
    /// </summary>
    class ProcessNotificationSupport : IProcessNotificationSupport
    {
        /// <summary>
        /// Driver for process notification.
        /// </summary>
        public const string ProcessNotificationDriverName = @"\\.\CtxRMPN";

        /// <summary>
        /// Size of the buffer to use for reading from the driver.
        /// </summary>
        private const int DriverBufferSize = 2 * 16384;

        /// <summary>
        /// Standard ioctl transfer-type and access values; only METHOD_BUFFERED and FILE_ANY_ACCESS
        /// are passed to CtlCode below.
        /// </summary>
        private const int METHOD_BUFFERED = 0;
        private const int METHOD_IN_DIRECT = 1;
        private const int METHOD_OUT_DIRECT = 2;
        private const int METHOD_NEITHER = 3;
        private const int FILE_ANY_ACCESS = 0;
        private const int FILE_SPECIAL_ACCESS = FILE_ANY_ACCESS;
        private const int FILE_READ_ACCESS = 1;
        private const int FILE_WRITE_ACCESS = 2;
        /// <summary>
        /// Device type placed in the top 16 bits of each control code built by CtlCode.
        /// </summary>
        private const int RM_PN_DRIVER_ID = 0x8123;
        /// <summary>
        /// Function indexes for the driver's ioctls; both sit at 2048 or above, the range left for
        /// non-system functions.
        /// </summary>
        private const int IDX_REGISTER_FOR_NOTIFICATIONS = 2048;
        private const int IDX_GETPATH_FOR_PID = 2049;

        /// <summary>
        /// Predefined handle value for HKEY_LOCAL_MACHINE, passed to the native registry calls.
        /// </summary>
        public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern Int32 RegOpenKeyEx(   UIntPtr hKey,
                                                    string subKey,
                                                    Int32 ulOptions,
                                                    Int32 samDesired,
                                                    out UIntPtr hkResult);

        //The wow64 flag required to access the 64 bit hive from 32 bit exe
        public static int KEY_WOW64_64KEY = 0x0100;

        /// <summary>
        /// Read rights plus query-value, enumerate-subkeys and notify, combined with
        /// KEY_WOW64_64KEY when the session key is opened.
        /// </summary>
        public static int ReadKey = (0x00020000 | 0x0001 | 0x0010 | 0x0008);

        /// <summary>
        /// Unicode marshalling, so lpcbData counts bytes while the StringBuilder capacity counts
        /// characters.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int RegQueryValueEx(
            UIntPtr hKey,
            string lpValueName,
            int lpReserved,
            out uint lpType,
            System.Text.StringBuilder lpData,
            ref uint lpcbData);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegCloseKey(
        UIntPtr hKey);

        /// <summary>
        /// Stream accessing the driver.  May be null.
        /// </summary>
        private Stream stream;

        /// <summary>
        /// Object used to manage the driver.
        /// </summary>
        private IDeviceExternalSupport deviceSupport;

        /// <summary>
        /// A factory creating Sems objects.
        /// </summary>
        private ISemsObjectFactory objectFactory;

        /// <summary>
        /// Thread which reads from the driver.
        /// </summary>
        private Thread readerThread;

        /// <summary>
        /// Whether the reader thread should still be running.  This is used to implement thread termination.
        /// It is a boolean for the sake of atomicity.
        /// </summary>
        private volatile bool readerThreadRunning;

        /// <summary>
        /// Process tree object.
        /// </summary>
        private ISemsProcessTree processTree;

        /// <summary>
        /// Trace object.
        /// </summary>
        private ISemsTrace trace;

        /// <summary>
        /// Event to be set once the reader thread has begun, so that the thread creator can proceed.
        /// It also gets set when the thread is finished.
        /// </summary>
        private EventWaitHandle readerThreadStartedEvent;

        /// <summary>
        /// Event to be set once a read from the driver has completed, or when the reader thread is asked to stop.
        /// </summary>
        private EventWaitHandle readerThreadReadReadyEvent;

        /// <summary>
        /// Object used to map NT path names (as reported by the driver) to the correct form.
        /// </summary>
        private ISemsProcessPathMapper pathMapper;

        /// <summary>
        /// Object used to synchronise access to the member variable readerThreadReadReadyEvent.
        /// </summary>
        private object lockObject;

        /// <summary>
        /// Session manager used to record startup metrics.
        /// </summary>
        private ISessionManager comInstance;

        /// <summary>
        /// Code returned to us indicating that a process terminated.
        /// </summary>
        public const int PROC_TERMINATED = 0x00000000;

        /// <summary>
        /// Code returned to us indicating that a process started.
        /// </summary>
        public const int PROC_STARTED = 0x00000001;

        /// <summary>
        /// Code returned to us indicating that we must de-reference a process.
        /// </summary>
        public const int PROC_DEREF = 0x00000002;

        /// <summary>
        /// Create a new instance of this class.  
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown if any of the arguments are null.</exception>
        internal ProcessNotificationSupport(
            ISemsObjectFactory factory,
            IDeviceExternalSupport deviceSupport,
            ISessionManager comInstance)
        {
            // Every dependency is checked before anything is built, so a half-constructed object
            // is never left holding only some of them.
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            if (deviceSupport == null)
            {
                throw new ArgumentNullException("deviceSupport");
            }

            if (comInstance == null)
            {
                throw new ArgumentNullException("comInstance");
            }

            // Created first because readCallback and Dispose both lock on it.
            lockObject = new Object();

            objectFactory = factory;
            trace = factory.CreateISemsTrace();
            this.deviceSupport = deviceSupport;
            this.comInstance = comInstance;

            processTree = factory.CreateISemsProcessTree();
            // Manual reset so that once set, StartDeviceReader's wait and any later wait return at
            // once.
            readerThreadStartedEvent = new ManualResetEvent(false);
            // Auto reset, so each signal releases the reader thread for one wait only.
            readerThreadReadReadyEvent = new AutoResetEvent(false);

            // Explorer starts found by the process tree are reported through ExplorerEventHandler,
            // which records a launch start for the session.
            processTree.RegisterForExplorerNotification(ExplorerEventHandler);
        }

        internal void ExplorerEventHandler(object sender, SemsExplorerLaunchEventArgs args)
        {
            trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.Startup,
                        "Notified of explorer start, process Id={0}, session={1}",
                        args.ExplorerProcessId, args.SessionId);
            
            // The winstation name for the session is looked up before the metrics object is
            // fetched for it.
            IServerStartupMetrics serverStartMetrics = comInstance.ServerStartupMetrics((int)args.SessionId, comInstance.GetWinstationNameForSession(args.SessionId));
            // May be null when the session's PublishedName value cannot be read; the null is
            // passed on unchanged.
            string publishedAppName = GetPublishedApplicationName(args.SessionId);
            serverStartMetrics.RecordApplicationLaunchStart(
                        args.ExplorerProcessId,
                        publishedAppName,
                        (UInt32) Environment.TickCount);
        }
        
        /// <summary>
        /// Reads PublishedName from the session's Connection key under HKLM in the 64-bit view;
        /// returns null on any failure and traces it.
        /// </summary>
        internal string GetPublishedApplicationName(UInt32 SessionID)
        {
            bool bRetValue = true;
            // Stays zero and is used as the success code that the registry calls are compared
            // against.
            UInt32 errorSuccess = 0;
            string strPublishName = null;
            // Session 3, for example, gives Software\Obrotro\Ica\Session\3\Connection.
            string regKeyPath = "Software\\Obrotro\\Ica\\Session\\" + SessionID.ToString() + "\\Connection";
            UIntPtr hRegKey;
            UInt32 lpType;

            // KEY_WOW64_64KEY makes a 32-bit process read the 64-bit hive rather than the
            // redirected one.
            if (ProcessNotificationSupport.RegOpenKeyEx(ProcessNotificationSupport.HKEY_LOCAL_MACHINE, regKeyPath, 0,
                ProcessNotificationSupport.KEY_WOW64_64KEY | ProcessNotificationSupport.ReadKey, out hRegKey) != (Int32)errorSuccess)
            {
                bRetValue = false;
            }

            if (bRetValue)
            {
                // The first query passes a null buffer and a zero size so that only the needed
                // byte count comes back in lpDataSize.
                UInt32 lpDataSize = 0;
                System.Text.StringBuilder buffer = null;
                // An empty value, with a size of zero, is treated the same as a missing one.
                if ((RegQueryValueEx(hRegKey, "PublishedName", 0, out lpType, buffer, ref lpDataSize) != (Int32)errorSuccess) || (lpDataSize == 0))
                {
                    // Registry key is not available. Fail with return value false.
                    bRetValue = false;
                }

                if (bRetValue)
                {
                    // The capacity is set from the byte count, which is twice the character count,
                    // so the buffer has room to spare.
                    buffer = new StringBuilder((int)lpDataSize);
                    if (RegQueryValueEx(hRegKey, "PublishedName", 0, out lpType, buffer, ref lpDataSize) == (Int32)errorSuccess)
                    {
                        strPublishName = buffer.ToString();
                        trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated, strPublishName);
                    }
                    else
                    {
                        // Registry key is not available. Fail with return value false.
                        bRetValue = false;
                    }
                }

                // Closed only on the path where the open succeeded, so hRegKey is never closed
                // uninitialised.
                ProcessNotificationSupport.RegCloseKey(hRegKey);
            }
            
            if(bRetValue == false)
            {
                trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated, "Failed to get the GetPublishedApplicationName");
            }

            return strPublishName;            
        }

        /// <summary>
        /// Callback invoked by the stream to indicate reading has completed.  This sets the event readerThreadReadReadyEvent to indicate
        /// that we can proceed to make a subsequent ioctl call.
        /// </summary>
        /// <param name="ar">Standard AsyncCallVack parameter.</param>
        private void readCallback(IAsyncResult ar)
        {
            // Holds the lock so the event is not closed by Dispose between the null check and Set.
            lock (lockObject)
            {
                if (readerThreadReadReadyEvent != null)
                {
                    readerThreadReadReadyEvent.Set();
                }
            }
        }

        /// <summary>
        /// Body of the thread which reads process notifications from the driver.
        /// </summary>
        private void readerThreadBody()
        {
            trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated,
                            "Started notification driver reader thread");

            try
            {
                // One buffer and reader are reused for every read; each pass rewinds the stream
                // and parses only the first count bytes.
                byte[] bytes = new byte[DriverBufferSize];
                MemoryStream memStream = new MemoryStream(bytes);
                BinaryReader reader = new BinaryReader(memStream, Encoding.Unicode);

                // Set before the started event is signalled, so StopDeviceReader cannot clear the
                // flag before it is set and then be overwritten.
                readerThreadRunning = true;

                // Release the thread creator, now that we're running.
                readerThreadStartedEvent.Set();

                while (readerThreadRunning)
                {
                    int count = 0;

                    // Reads asynchronously so that StopDeviceReader can release the thread through
                    // the event even when the driver has nothing to send.
                    IAsyncResult ar = stream.BeginRead(bytes, 0, DriverBufferSize, new AsyncCallback(readCallback), null);

                    // Continue in the loop in this thread if we're still alive.
                    while (readerThreadRunning && !ar.IsCompleted)
                    {
                        // Woken either by readCallback when the read finishes or by
                        // StopDeviceReader; the loop re-checks both conditions after each wake.
                        readerThreadReadReadyEvent.WaitOne();
                    }

                    // On a stop request the read may still be pending; count stays zero and
                    // nothing is parsed.
                    if (ar.IsCompleted)
                    {
                        count = stream.EndRead(ar);

                    }    

                    trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated,
                                    "Read {0} bytes from the driver", count);

                    memStream.Seek(0, SeekOrigin.Begin);

                    // Each record is 12 bytes: action, process id and parent id as 32-bit values,
                    // so 36 bytes read gives three records.
                    while (memStream.Position < count)
                    {
                        int action = reader.ReadInt32();

                        trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated,
                            "Read of action got {0}", action);

                        uint processId = reader.ReadUInt32();
                        uint parentPid = reader.ReadUInt32();

                        switch (action)
                        {
                            // The start notice carries no path, so a second ioctl fetches it from
                            // the driver by process id.
                            case PROC_STARTED:
                                {
                                    // Need to get the path for the process.
                                    MemoryStream mem = new MemoryStream();
                                    BinaryWriter writer = new BinaryWriter(mem);

                                    writer.Write(processId);

                                    byte[] reqData = new byte[DriverBufferSize];

                                    MemoryStream pathStream = new MemoryStream(reqData);
                                    BinaryReader pathReader = new BinaryReader(pathStream, Encoding.Unicode);
                                    int pathByteCount = deviceSupport.IOControl(stream, CtlCode(RM_PN_DRIVER_ID, IDX_GETPATH_FOR_PID, METHOD_BUFFERED, FILE_ANY_ACCESS), mem.ToArray(), reqData);

                                    // The driver returns UTF-16 text, so the byte count is halved
                                    // to get characters: 40 bytes gives a 20-character path.
                                    int pathLength = pathByteCount / 2;
                                    string path = new string(pathReader.ReadChars(pathLength), 0, pathLength);

                                    trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated,
                                                    "Driver notified process {0} started, parent {1}, path {2} (len {3})",
                                                    processId, parentPid, path, pathLength);

                                    try
                                    {
                                        // The tree is locked because the query methods read it
                                        // from other threads.
                                        lock (processTree)
                                        {
                                            processTree.AddProcess(processId, parentPid, path);
                                        }
                                    }
                                    catch (EuemInvalidProcessNotificationCookieException err)
                                    {
                                        trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated,
                                                        "EuemInvalidProcessNotificationCookieException caught: {0}", err);
                                    }

                                    break;
                                }

                            // Removes the process from the tree; the tree's queries are run under
                            // the same lock.
                            case PROC_TERMINATED:
                                {
                                    trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated,
                                            "Driver notified process {0} terminated", processId);

                                    lock (processTree)
                                    {
                                        processTree.ProcessDied(processId);
                                    }

                                    break;
                                }

                            // Unknown actions, PROC_DEREF included, are traced and skipped, and
                            // the next 12 bytes are read as a new record.
                            default:
                                trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated,
                                         "Unrecognised action code {0} read from the driver", action);
                                break;
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // Any exception ends the thread; the reader does not restart by itself.
                trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated,
                                "Exception while reading from the driver: {0}", err);
            }
            finally
            {
                // Set the event in the unlikely event that we crash while trying to start up.
                readerThreadStartedEvent.Set();
            }

            trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated,
                            "Finished notification driver reader thread");
        }

        /// <summary>
        /// See interface.
        /// </summary>
        public IList<string> GetProcessExecutionPaths(uint processId)
        {
            // pathMapper is created only in StartDeviceReader, so a query before it starts would
            // have no mapper.
            if (readerThread == null)
            {
                throw new InvalidOperationException("Reader thread is not running");
            }

            IList<string> paths;

            List<string> mappedPaths;
            // Paths are mapped under the lock so the list belongs to one consistent tree state.
            lock (processTree)
            {
                paths = processTree.GetTreePaths(processId);

                mappedPaths = new List<string>(paths.Count);

                foreach (string path in paths)
                {
                    // A null from the mapper means no mapping is known; the raw driver path is
                    // kept in that case.
                    string mappedPath = pathMapper.MapPath(path);
                    if (mappedPath == null)
                    {
                        mappedPath = path;
                    }

                    mappedPaths.Add(mappedPath);
                }

                trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated,
                                "Found {0} execution paths for the tree of processes ending with process {1}",
                        mappedPaths.Count, processId);
            }

            // Returns a new list each call, so callers can change it without affecting the tree.
            return mappedPaths;
        }

        /// <summary>
        /// See interface.
        /// </summary>
        public string GetDirectProcessExecutionPath(uint processId)
        {
            if (readerThread == null)
            {
                throw new InvalidOperationException("Reader thread is not running");
            }

            string path = null;

            lock (processTree)
            {
                // The first entry is taken as the process's own path; null is returned when the
                // tree has none.
                IList<string> paths = processTree.GetTreePaths(processId);

                if (paths.Count > 0)
                {
                    path = pathMapper.MapPath(paths[0]);

                    if (path == null)
                    {
                        path = paths[0];
                    }
                }
            }

            return path;
        }

        /// <summary>
        /// See interface.
        /// </summary>
        public void StartDeviceReader()
        {
            // Only one reader is allowed; StopDeviceReader clears the field so the reader can be
            // started again.
            if (readerThread != null)
            {
                throw new InvalidOperationException("Reader thread is already started");
            }

            pathMapper = objectFactory.CreateISemsProcessPathMapper();
            // The mapper is created before the device is opened, so queries never find a running
            // reader with a null mapper.
            pathMapper.Initialize();

            // Open the device that we're going to use.
            stream = deviceSupport.OpenDevice(ProcessNotificationDriverName);

            if (stream == null)
            {
                trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated, "StartDeviceReader::OpenDevice Fail");
                throw new IOException("failed to open device " + ProcessNotificationDriverName);
            }

            MemoryStream mem = new MemoryStream();            

            BinaryWriter writer = new BinaryWriter(mem);

            // Registration sends a single 32-bit zero and expects no output.
            writer.Write((int)0);

            deviceSupport.IOControl(stream, CtlCode(RM_PN_DRIVER_ID, IDX_REGISTER_FOR_NOTIFICATIONS, METHOD_BUFFERED,
                                                       FILE_ANY_ACCESS), mem.ToArray(), null);

            readerThread = new Thread(readerThreadBody);
            readerThread.Name = "Process Notification Reader";
            readerThread.Start();

            // Must wait for the thread to begin and to have had a chance to advertise itself
            readerThreadStartedEvent.WaitOne();
        }

        /// <summary>
        /// See interface.
        /// </summary>
        public void StopDeviceReader()
        {
            if (readerThread != null)
            {
                // Cleared before the signal so the woken thread sees the stop flag when it
                // re-checks its loop.
                readerThreadRunning = false;

                // Unblock the thread and allow it to exit.
                readerThreadReadReadyEvent.Set();

                // Join comes before the device is closed, so the reader thread is not still using
                // the stream when it closes.
                readerThread.Join();
                readerThread = null;

                deviceSupport.CloseDevice(stream);
                stream = null;
            }
        }

        /// <summary>
        /// See interface.
        /// </summary>
        public void RequestNewChildCallbacks (uint cookie, uint parentProcessId, EventHandler<SemsNewChildProcessEventArgs> newChildHandler)
        {
            if (newChildHandler == null)
            {
                throw new ArgumentNullException("newChildHandler");
            }

            trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.Startup,
                "RequestNewChildCallbacks for process {0}", parentProcessId);

            processTree.RegisterForNewChildProcessNotification(cookie, parentProcessId, newChildHandler);
        }

        /// <summary>
        /// See interface.
        /// </summary>
        public void SuppressNewChildCallbacks (uint cookie)
        {
            processTree.DeregisterForAllNewChildProcessNotification(cookie);
        }

        /// <summary>
        /// See interface.
        /// </summary>
        public void SetProcessSession(uint processId, uint sessionId)
        {
            processTree.SetProcessSession(processId, sessionId);
        }

        #region disposal

        /// <summary>
        /// Publich means to dispose of the object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Shuts down the object by closing the device and waiting for the thread to stop.
        /// </summary>
        /// <param name="disposing">True in all the cases that we implement at present.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Stops the thread first, so neither event is closed while the reader might still wait
            // on it or set it.
            StopDeviceReader();

            if (readerThreadStartedEvent != null)
            {
                readerThreadStartedEvent.Close();
                readerThreadStartedEvent = null;
            }

            // Same lock as readCallback, so a late read completion does not Set an event that has
            // been closed.
            lock (lockObject)
            {
                if (readerThreadReadReadyEvent != null)
                {
                    readerThreadReadReadyEvent.Close();
                    readerThreadReadReadyEvent = null;
                }
            }
        }
        #endregion

        /// <summary>calculate ioctl control code</summary>
        private static uint CtlCode(uint deviceType, uint function, uint bufferMethod, uint access)
        {
            // Standard layout: device type in bits 16 and up, access at 14, function at 2, method
            // in bits 0-1; for 0x8123 with 2048 this gives 0x81232000.
            return (deviceType << 16) | (access << 14) | (function << 2) | bufferMethod;
        }
    }
    #endregion

    #region RegistryAccess
    /// <summary>
    /// See the interface. Most of the get methods on this class throw an exception if a key doesn't exist because a
    /// missing key probably means that the registry was filled in incorrectly on the client machine i.e. there is nothing
    /// sensible we can do.
    /// </summary>
    class RegistryAccess : ISemsRegistryAccessor
    {
        /// <summary>
        /// Location of the base key for EUEM.
        /// </summary>
        public const string baseKeyName = @"Software\Obrotro\EUEM";
        
        /// <summary>
        /// Key holding our information.
        /// </summary>
        private readonly RegistryKey baseKey;

        /// <summary>
        /// Object used for tracing.
        /// </summary>
        private readonly ISemsTrace trace;

        /// <summary>
        /// Whether we've already been disposed or not.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Constructor. Opens or creates the base key if it doesn't exist, but if it does exist it will ignore any acl that
        /// has been set.
        /// </summary>
        /// <param name="factory">Needed to create the registry object.  May not be null.</param>
        /// <param name="extAccess">Encapsulates access to the registry.  May not be null.</param>
        internal RegistryAccess (ISemsObjectFactory factory, ISemsExternalRegistryAccess extAccess)
        {
            // An extAccess that gives a null key is allowed; every reader then falls back to
            // defaults or empty results.
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            if (extAccess == null)
            {
                throw new ArgumentNullException("extAccess");
            }

            baseKey = extAccess.OpenHklmRegistry(baseKeyName);
            trace = factory.CreateISemsTrace();
        }

        /// <summary>
        /// Constructor for use internally.
        /// </summary>
        /// <param name="trace">Trace object to use.</param>
        /// <param name="baseKey">The base key on this machine.</param>
        private RegistryAccess(ISemsTrace trace, RegistryKey baseKey)
        {            
            // Used for subkeys; the subkey gets its own key handle and shares the parent's trace
            // object.
            this.trace = trace;
            this.baseKey = baseKey;
        }

        /// <summary>
        /// Access a value with the given name, of the specified type. See the interface passage which applies.
        /// </summary>
        /// <param name="entryName">The key to look up in the registry.  May not be null.</param>
        /// <param name="defaultValue">Any old tat.  Null is not a valid value.</param>
        /// <param name="expectedType">What type we're expecting the value to be.</param>
        /// <returns>The value stored in the registry.</returns>
        private object GetRegistryEntry (string entryName, RegistryValueKind expectedType, object defaultValue)
        {
            // Trace the request.
            trace.WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.NotMetricRelated,
                "Looking for {1}:{0}.", expectedType, entryName);

            // Verify that the argument is valid.  The "Get()" method will fail on null so it's not worth our while
            // verifying it there.
            if (entryName == null)
            {
                throw new ArgumentNullException("entryName", "The entryName parameter may not be null.");
            }

            // Perform the request.  If the key doesn't exist then consider the default value.
            if (baseKey == null)
            {
                // With no base key a value can only come from the default, and a null default
                // still throws.
                return ReturnDefaultValue(entryName, expectedType, "base key does not exist", defaultValue);
            }

            // GetValue gives null for a missing value, which is not told apart from any other
            // absence.
            object value = baseKey.GetValue(entryName);
            if (value == null)
            {
                return ReturnDefaultValue(entryName, expectedType, "key does not exist", defaultValue);
            }

            // If the key did exist, verify the type, again using the default value if the type is wrong.
            RegistryValueKind actualType = baseKey.GetValueKind(entryName);
            // A value of the wrong kind, such as a String where a DWord is wanted, falls back to
            // the default the same way a missing one does.
            if (expectedType != actualType)
            {
                return ReturnDefaultValue(entryName, expectedType, String.Format(
                    CultureInfo.CurrentCulture, "actual type {0} does not match", actualType), defaultValue);
            }

            // Otherwise return the value.
            trace.WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.NotMetricRelated,
                            "Successfully read key {1}:{0} from the registry and it has a value of {2}.", 
                            expectedType, entryName, value);
            return value;
        }

        /// <summary>
        /// Occurring here because it is used in at least two places. If the default value is null, raise an exception, otherwise
        /// return the default value.
        /// </summary>
        /// <param name="entryName">The registry entry call.  May not be null: checked earlier.</param>
        /// <param name="expectedType">The type expected for the parameter.</param>
        /// <param name="message">The portion of the error message to output as part of the message.</param>
        /// <param name="defaultValue">The default value to return if not null.</param>
        /// <returns></returns>
        private object ReturnDefaultValue(string entryName, RegistryValueKind expectedType, string message, 
                                          object defaultValue)
        {
            trace.WriteLine(
                SemsTraceComponent.Infrastructure,
                SemsTraceMetric.NotMetricRelated,
                "Key {0}:{1} - {2}, so using the default value {3} (null will raise an exception).",
                entryName,
                expectedType,
                message,
                defaultValue);

            // If we've been given a default value, then use that, otherwise raise an exception.
            if (defaultValue == null)
            {
                // Null means the caller gave no default, so the value is required.
                throw new EuemRegistryEntryMissingException(entryName);
            }

            return defaultValue;
        }

        /// <summary>
        /// See interface
        /// </summary>
        public string GetStringEntry(string entryName)
        {
            // The null default makes this overload throw EuemRegistryEntryMissingException when
            // the value is absent or of the wrong type.
            return GetRegistryEntry(entryName, RegistryValueKind.String, null) as string;
        }

        /// <summary>
        /// See interface
        /// </summary>
        public string GetStringEntry(string entryName, string defaultValue)
        {
            return GetRegistryEntry(entryName, RegistryValueKind.String, defaultValue) as string;
        }

        /// <summary>
        /// See interface
        /// </summary>
        public uint GetDwordEntry(string entryName)
        {
            object result = GetRegistryEntry(entryName, RegistryValueKind.DWord, null);
            // DWords come back as Int32; the cast keeps the bits, so -1 becomes 4294967295.
            return (uint) Convert.ToInt32(result, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// See interface
        /// </summary>
        public uint GetDwordEntry(string entryName, uint defaultValue)
        {
            // Converted to int so a default given as uint round-trips the same way a stored DWord
            // does: 4294967295 becomes -1, then 4294967295 again.
            object result = GetRegistryEntry(entryName, RegistryValueKind.DWord, (int)defaultValue);
            return (uint) Convert.ToInt32(result, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// See interface
        /// </summary>
        public ICollection<string> SubKeys
        {
            get
            {
                if (baseKey == null)
                {
                    // An empty array stands for a missing base key, so callers need no null check.
                    return new string[0];
                }

                return baseKey.GetSubKeyNames();
            }
        }

        /// <summary>
        /// See interface
        /// </summary>
        public ISemsRegistryAccessor OpenSubKey(string subkeyName)
        {
            trace.WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.NotMetricRelated,
                            "Obtaining registry subkey called {0}", subkeyName);

            if (subkeyName == null)
            {
                throw new ArgumentNullException("subkeyName", "The subkeyName parameter may not be null.");                
            }

            if (baseKey == null)
            {
                // No key to open...
                return null;
            }

            // Opened read-only; null is returned when it does not exist, never an exception.
            RegistryKey subkey = baseKey.OpenSubKey(subkeyName);
            if (subkey == null)
            {
                return null;
            }

            // The new accessor owns the subkey handle and closes it when it is disposed.
            return new RegistryAccess(trace, subkey);
        }

        #region disposal

        /// <summary>
        /// Implement Dispose.
        /// </summary>
        public void Dispose()
        {
            // If we're already disposed then don't try to release resource again!
            if (disposed)
            {
                return;
            }

            // Set before the release so a second Dispose call does nothing.
            disposed = true;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Implement Dispose with possible subclassing.
        /// </summary>
        /// <param name="disposing">True in all the cases where we implement.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (baseKey != null)
            {
                baseKey.Close();
            }
        }

        #endregion
    }
    #endregion
}
