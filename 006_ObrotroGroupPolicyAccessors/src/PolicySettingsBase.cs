namespace Obrotro.GroupPolicy.Accessors
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;
    using System.Text;
    using System.Threading;
    using Microsoft.Win32;

    /// <summary>
    /// A base class for accessing Obrotro policys
    /// </summary>
    /// <remarks>A derived settings class is expected to implement a public 
    /// set of read-only properties that describe policy settings. The setting's 
    /// name must correspond to the registry value name controling the setting</remarks>
    public abstract class PolicySettingsBase : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// A list of properties the user has tagged as passive GPO settings
        /// </summary>
        private Dictionary<string, PolicySettingAttribute> _attributes
            = new Dictionary<string, PolicySettingAttribute>();

        /// <summary>
        /// The set of phases the user expects this instnace to monitor
        /// </summary>
        private HashSet<Phase> _phases = new HashSet<Phase>();

        /// <summary>
        /// The properties that have been changed since the last time this runs
        /// </summary>
        private List<string> _changedProperties = new List<string>();

        /// <summary>
        /// The event to trigger when settings are successfully changed
        /// </summary>
        private EventHandler<PropertyChangeCompletedEventArgs> _propertyChanged;

        /// <summary>
        /// The SessionId to use for reading policy, overriding the default. 
        /// If not specified, the currect sessionId is used. Only affects settings
        /// whose Phase is set to Session.
        /// </summary>
        protected int? ExplicitSession { get; set; }

        /// <summary>
        /// Disabled will not ensure internal settings are in a consistent state
        /// across multiple property reads, Enabled will perform maintenance 
        /// operations to ensure consistest internal state
        /// </summary>
        protected LockSetting Locking { get; set; }

        /// <summary>
        /// The desired caching behavior. Defaults to caching in groups that 
        /// are explicitly specified
        /// </summary>
        protected CacheSetting Caching { get; set; }

        /// <summary>
        /// Rereads all settings immediately
        /// </summary>
        public void RereadSettings()
        {
            // With caching off, nothing is stored, and every FindSetting call already reads the
            // registry.
            if (Caching == CacheSetting.No)
            {
                return;
            }

            PolicyLock policyLock = null;
            try
            {
                if (Locking == LockSetting.Yes)
                {
                    // Takes one lock over every phase in use, so the whole reread sees one policy
                    // state.
                    policyLock = new PolicyLock(_phases.ToArray());
                }

                if (_phases.Contains(Phase.Machine))
                {
                    RereadSettings(true);
                }

                if (_phases.Contains(Phase.User))
                {
                    RereadSettings(false);
                }

                // Raised once after both passes, so subscribers get a single batch.
                OnSettingsChanged();
            }
            finally
            {
                if (policyLock != null)
                {
                    policyLock.Dispose();
                }
            }
        }

        /// <summary>
        /// Occurs when a property value changes
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                // Subscribers are attached to the ActualSettings bag, so they are notified of
                // writes to that bag.
                ActualSettings.PropertyChanged += value;
            }

            remove
            {
                ActualSettings.PropertyChanged -= value;
            }
        }

        /// <summary>
        /// Reports when all property changes have completed. Useful for batching 
        /// large sets of changes
        /// </summary>
        public event EventHandler<PropertyChangeCompletedEventArgs> PropertyChangeCompleted
        {
            // Synchronized locks on this instance while the delegate is combined or removed.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _propertyChanged += value; }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _propertyChanged -= value; }
        }

        /// <summary>
        /// Initializes a new instance of the PolicySettingsBase class
        /// </summary>
        protected PolicySettingsBase()
        {
            // Both bags must exist before ReadDefaults fills DefaultSettings. GetType() already
            // returns the derived type here, so its attributed properties are found even though
            // the derived constructor has not run.
            ActualSettings = new PropertyBag(this);
            DefaultSettings = new PropertyBag(this);
            ReadDefaults();
        }

        /// <summary>
        /// Finishes initializing after the deriving class' ctor
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        protected void Init()
        {
            // True only when no session is forced and some attribute's BasePath is under
            // Software\Policies. The default BasePath is under that path, so any attribute left at
            // its default qualifies.
            bool derivedFromUser =
                ExplicitSession == null &&
                _attributes.Values.Any(a => a.BasePath.StartsWith(
                    @"Software\Policies",
                    StringComparison.OrdinalIgnoreCase));

            if (Locking == LockSetting.Automatic)
            {
                Locking = derivedFromUser ? LockSetting.Yes : LockSetting.No;
            }

            if (Caching == CacheSetting.Automatic)
            {
                // With the default BasePath and no ExplicitSession, Caching becomes Preload.
                // Setting ExplicitSession gives Yes.
                Caching
                    = !derivedFromUser || ExplicitSession != null ?
                      CacheSetting.Yes :
                      CacheSetting.Preload;
            }

            // Caching must be resolved before this call. PreloadSettings turns Preload into Yes
            // and starts the listener.
            PreloadSettings();

            if (Caching == CacheSetting.Yes)
            {
                // This is attached after preloading, so the initial load is never reported as a
                // change. It only records names for the batched PropertyChangeCompleted event.
                PropertyChanged += delegate(object sender, PropertyChangedEventArgs args)
                {
                    _changedProperties.Add(args.PropertyName);
                };
            }
        }

        /// <summary>
        /// Retrieves the value for a given setting. This method is expected
        /// to be wrapped by each derived class' accessors
        /// </summary>
        /// <typeparam name="T">The type of the setting</typeparam>
        /// <param name="name">The property to find the value for. Must be one of 
        /// the object's public properties</param>
        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        protected T FindSetting<T>(string name)
        {
            PolicyResult dummy = PolicyResult.Cache;
            return FindSettingWithResult<T>(name, out dummy);
        }

        /// <summary>
        /// Retrieves the value for a given setting, as well as some information about
        /// how the setting was retrieved. This method is available for use by consumers
        /// of derived classes
        /// </summary>
        /// <typeparam name="T">The type of the setting</typeparam>
        /// <param name="name">The property to find the value for. Must be one of 
        /// the object's public properties</param>
        /// <param name="policyResult">Out parameter that specifies where the setting 
        /// came from</param>
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters")]
        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public T FindSettingWithResult<T>(string name, out PolicyResult policyResult)
        {
            // A cached value is used only when caching is on and the name was already stored.
            if ((Caching == CacheSetting.Yes) && ActualSettings.ContainsKey(name))
            {
                policyResult = PolicyResult.Cache;
                return ActualSettings.Get<T>(name);
            }

            // A name with no PolicySettingAttribute throws KeyNotFoundException here. That is
            // outside the try block, so SuppressErrors does not apply.
            PolicySettingAttribute currentAttribute = _attributes[name];

            PolicyLock policyLock = null;
            try
            {
                if (Locking == LockSetting.Yes)
                {
                    // Only User and Machine phases take a lock. A Session-phase setting is read
                    // without one.
                    policyLock = new PolicyLock(currentAttribute.Phase);
                }

                T value = ReadFromRegistry<T>(name, currentAttribute, out policyResult);

                if (Caching == CacheSetting.Yes)
                {
                    ActualSettings.Set(name, value, false);
                }

                return value;
            }
            catch (Exception exception)
            {
                // Every failure is traced, including ones that are suppressed.
                Tracer.Accessors.Error("GroupPolicy.Accessors: Error reading: {0} {1}", name, exception.ToString());

                // SuppressErrors defaults to true, so failures return the built-in default and
                // leave the cache unchanged.
                if (currentAttribute.SuppressErrors)
                {
                    policyResult = PolicyResult.Default;
                    return DefaultSettings.Get<T>(name);
                }

                throw;
            }
            finally
            {
                if (policyLock != null)
                {
                    policyLock.Dispose();
                }
            }
        }

        /// <summary>
        /// Gets or sets the default settings container
        /// </summary>
        protected PropertyBag DefaultSettings { get; set; }

        /// <summary>
        /// Gets or sets the current settings container
        /// </summary>
        protected PropertyBag ActualSettings { get; set; }

        /// <summary>
        /// Reads the default values for all registered properties
        /// </summary>
        private void ReadDefaults()
        {
            // Only public instance properties are considered.
            foreach (PropertyInfo prop in GetType().GetProperties(
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty))
            {
                PolicySettingAttribute attribute = FindAttribute(prop);

                if (attribute == null)
                {
                    continue;
                }

                _attributes[prop.Name] = attribute;
                // _phases decides which locks and which event keys are used later.
                _phases.Add(attribute.Phase);

                // Hack support to make a PropertyContainer return a Boolean
                // for properties derived directly from this class
                if (prop.PropertyType != typeof(bool))
                {
                    DefaultSettings.Set(prop.Name, attribute.Default);
                }
                else
                {
                    // Bool defaults are stored as 1 or 0, the same Int32 shape a DWORD read
                    // produces. Default must be a bool here, or the unboxing cast throws.
                    DefaultSettings.Set(prop.Name, (bool)attribute.Default ? 1 : 0);
                }
            }
        }

        /// <summary>
        /// Finds the custom attributes for a given property
        /// </summary>
        /// <param name="prop">The property</param>
        /// <returns>The attributes (null if none defined)</returns>
        private static PolicySettingAttribute FindAttribute(PropertyInfo prop)
        {
            object[] attributes = prop.GetCustomAttributes(
                typeof(PolicySettingAttribute),
                false);

            // AllowMultiple is false, so only zero or one attribute can occur. Zero means the
            // property is not a setting.
            if (attributes.Length != 1)
            {
                // Either don't know about any settings regarding this property,
                // or they've been improperly defined
                return null;
            }

            return (PolicySettingAttribute)attributes[0];
        }

        /// <summary>
        /// Forces the value of _actualSettings to be ready for use once this method returns
        /// </summary>
        /// <remarks>Turns on late caching behavior for the class</remarks>
        private void PreloadSettings()
        {
            PolicyResult dummy = PolicyResult.Cache;

            PolicyLock policyLock = null;
            try
            {
                // Returning here still runs the finally block. ListenForUpdates therefore starts
                // the listener whenever Caching is already Yes, not only after a preload.
                if (Caching != CacheSetting.Preload)
                {
                    return;
                }

                if (Locking == LockSetting.Yes)
                {
                    policyLock = new PolicyLock(_phases.ToArray());
                }

                // DefaultSettings holds one key per attributed property, so this loads every
                // setting. Errors are not suppressed here; the first failure propagates.
                foreach (string name in DefaultSettings.Keys)
                {
                    PolicySettingAttribute attr = _attributes[name];
                    ActualSettings.Set(name, ReadFromRegistry<object>(name, attr, out dummy), false);
                }

                // This is reached only after every read succeeds. If a read throws, Caching stays
                // Preload and ListenForUpdates will not start a listener.
                Caching = CacheSetting.Yes;
            }
            finally
            {
                try
                {
                    ListenForUpdates();
                }
                finally
                {
                    if (policyLock != null)
                    {
                        policyLock.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Rereads settings from the registry for a specific phase of settings
        /// </summary>
        /// <param name="machine">True=rereads machinePolicy setting. False-rereads user polcices</param>
        private void RereadSettings(bool machine)
        {
            PolicyResult dummy = PolicyResult.Cache;

            // The keys are copied first so the loop does not enumerate the bag while Set writes
            // into it.
            string[] actuals = new string[ActualSettings.Keys.Count];
            ActualSettings.Keys.CopyTo(actuals, 0);

            foreach (string name in actuals)
            {
                PolicySettingAttribute attribute = _attributes[name];

                // A machine refresh rereads Machine and Session settings. Passing false skips
                // nothing and rereads every cached setting.
                if (machine && attribute.Phase == Phase.User)
                {
                    continue;
                }

                // Only names already in the cache are reread. With lazy caching, settings never
                // read stay absent. A throw here ends the update thread.
                ActualSettings.Set(name, ReadFromRegistry<object>(name, attribute, out dummy));
            }
        }

        /// <summary>
        /// Reads a value from the registry, handling logic to provide defaults
        /// when values aren't in the registry
        /// </summary>
        /// <typeparam name="T">The type we expect the value to be</typeparam>
        /// <param name="name">The setting to retrieve</param>
        /// <param name="attribute">The attribute controling how/where to read</param>
        /// <param name="policyResult">Out param for the source of this setting</param>
        /// <returns>The value to cache</returns>
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters")]
        private T ReadFromRegistry<T>(
            string name,
            PolicySettingAttribute attribute,
            out PolicyResult policyResult)
        {
            policyResult = PolicyResult.Cache;

            T defaultValue = DefaultSettings.Get<T>(name);
            // ExplicitSession takes precedence; otherwise the session of the running process is
            // used.
            int sessionId = ExplicitSession ?? System.Diagnostics.Process.GetCurrentProcess().SessionId;
            return attribute.ReadFromRegistry(defaultValue, sessionId, out policyResult);
        }

        /// <summary>
        /// Sets up our update thread
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void ListenForUpdates()
        {
            if (Caching != CacheSetting.Yes)
            {
                return;
            }

            _updateThread = new Thread(
                delegate()
                {
                    RegistryHandle userHandle = null;
                    RegistryHandle machineHandle = null;
                    List<EventWaitHandle> handles = new List<EventWaitHandle>(2);

                    // This must be created before WaitUntilEventsKeyExists runs, because that
                    // method waits on it between retries.
                    _exitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

                    //
                    // Start listening on our machine and user policy event keys
                    // for policy updates
                    //
                    if (_phases.Contains(Phase.Machine))
                    {
                        // Blocks and retries every 30 seconds until the Events key exists. It
                        // returns null only when exit is signalled.
                        machineHandle = WaitUntilEventsKeyExists(Phase.Machine);

                        if (machineHandle != null)
                        {
                            handles.Add(CreateNotificationEvent(machineHandle));
                        }
                    }

                    if (_phases.Contains(Phase.User))
                    {
                        userHandle = WaitUntilEventsKeyExists(Phase.User);

                        if (userHandle != null)
                        {
                            handles.Add(CreateNotificationEvent(userHandle));
                        }
                    }

                    // Session-phase settings are never watched. With no machine or user key, the
                    // thread ends and the cached values stay as last read.
                    if (handles.Count == 0)
                    {
                        // Nothing to monitor, just get out of here
                        Tracer.Accessors.Info("GroupPolicy.Accessors: Nothing to monitor, shutting down update thread");
                        return;
                    }

                    // The exit event goes last on purpose. WaitAny returns the lowest signalled
                    // index, so a pending policy change is handled before an exit request.
                    handles.Add(_exitHandle);
                    try
                    {
                        while (!_disposed)
                        {
                            int index = WaitHandle.WaitAny(handles.ToArray());

                            if (handles[index] == _exitHandle)
                            {
                                break;
                            }

                            PolicyLock policyLock = null;
                            try
                            {
                                // Machine handles are added before user handles, so index 0 is the
                                // machine event only when a machine handle exists. Without a
                                // machine handle, index 0 is the user event.
                                bool machine = machineHandle != null && index == 0;
                                if (Locking == LockSetting.Yes)
                                {
                                    PolicySettingsBase.Phase lockPhase = machine ? Phase.Machine : Phase.User;
                                    policyLock = new PolicyLock(lockPhase);
                                }

                                RereadSettings(machine);
                                OnSettingsChanged();

                                RegistryHandle hKey = machine ? machineHandle : userHandle;
                                // Reopens the key if its handle was closed or invalidated since
                                // the last registration.
                                if (hKey.IsInvalid || hKey.IsClosed)
                                {
                                    // gpsvc closed it's channel to the event key. Reopen
                                    hKey = machine ? (machineHandle = WaitUntilEventsKeyExists(Phase.Machine))
                                                   : (userHandle = WaitUntilEventsKeyExists(Phase.User));
                                }

                                // Null comes only from a reopen that was interrupted by exit.
                                if (hKey == null)
                                {
                                    // exit was requested while waiting. Break to clean up and be done with things
                                    break;
                                }

                                // RegNotifyChangeKeyValue signals only once per registration, so
                                // the used event is closed and a new one is registered on the same
                                // key. It goes back into the same slot so that index 0 still means
                                // the machine key.
                                ReleaseNotificationEvent(handles[index]);
                                handles[index] = CreateNotificationEvent(hKey);
                            }
                            finally
                            {
                                if (policyLock != null)
                                {
                                    policyLock.Dispose();
                                }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // Any failure stops listening permanently. Cached values then keep their
                        // last read values.
                        Tracer.Accessors.Error(
                            "GroupPolicy.Accessors: Failure on update thread, no longer listening for policy changes, {0}",
                            exception.ToString());
                    }

                    //
                    // Clean up our resources
                    //
                    handles.Remove(_exitHandle);
                    _exitHandle.Close();

                    foreach (EventWaitHandle handle in handles)
                    {
                        ReleaseNotificationEvent(handle);
                    }

                    if (userHandle != null)
                    {
                        userHandle.Dispose();
                    }

                    if (machineHandle != null)
                    {
                        machineHandle.Dispose();
                    }
                });

            _updateThread.Name = "Policy Update Listener";
            // Background, so the listener never keeps the process alive.
            _updateThread.IsBackground = true;
            _updateThread.Start();
        }

        /// <summary>
        /// Waits until the policy Events key (per session for the user phase) exists for a given phase
        /// </summary>
        /// <param name="phase">The phase to wait for</param>
        /// <returns>null = _exitHandle is signalled. non-null: the new Key handle</returns>
        private RegistryHandle WaitUntilEventsKeyExists(Phase phase)
        {
            // User-phase events sit under HKLM with the session number. For example, session 2
            // gives Software\Policies\Obrotro\2\Events.
            string path =
                phase == Phase.Machine ?
                @"Software\Policies\Obrotro\Events" :
                @"Software\Policies\Obrotro\" + (ExplicitSession ?? System.Diagnostics.Process.GetCurrentProcess().SessionId) + @"\Events";

            while (!_disposed)
            {
                RegistryHandle handle;
                // Notify access is what RegNotifyChangeKeyValue needs. Wow64_64Key reads the
                // 64-bit view from a 32-bit process too.
                int result = NativeMethods.RegOpenKeyEx(
                    RegistryHandle.LocalMachine,
                    path,
                    0,
                    RegistryAccess.Notify | RegistryAccess.Wow64_64Key,
                    out handle);

                if (result == 0)
                {
                    // all is right in the world
                    return handle;
                }

                Tracer.Accessors.Warning(
                    "GroupPolicy.Accessors: Failed to open Events key, return code {0}. Will retry ",
                    result);

                // The exit event is auto-reset, so this wait consumes the signal. Later calls stop
                // waiting only because Dispose sets _disposed before signalling.
                if (_exitHandle.WaitOne(TimeSpan.FromSeconds(30)))
                {
                    // we're done, get out of here
                    break;
                }
            }

            return null;
        }

        /// <summary>
        /// Sets up a new update event on a registry key
        /// </summary>
        /// <returns>The event</returns>
        [SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
        [SuppressMessage("Microsoft.Interoperability", "CA1404:CallGetLastErrorImmediatelyAfterPInvoke")]
        private static EventWaitHandle CreateNotificationEvent(RegistryHandle hKey)
        {
            EventWaitHandle handle = new EventWaitHandle(false, EventResetMode.AutoReset);

            // This watches value changes on this key only, not subkeys. It is asynchronous, so the
            // event is signalled instead of the call blocking.
            long result = NativeMethods.RegNotifyChangeKeyValue(
                hKey,
                false,
                NotifyFilter.ChangeLastSet,
                handle.SafeWaitHandle,
                true);

            if (result != 0)
            {
                Tracer.Accessors.Error("Failed to register for policy updates {0}", (int)result);
                // The Win32 error code is carried as the COMException's HRESULT.
                throw new COMException("Failed to register for policy updates", (int)result);
            }

            return handle;
        }

        /// <summary>
        /// Destroys a previously allocated update event
        /// </summary>
        /// <param name="handle">The handle to close</param>
        private static void ReleaseNotificationEvent(EventWaitHandle handle)
        {
            handle.Close();
        }

        #region Event plumbing

        /// <summary>
        /// Fires off an event announcing policy changes
        /// </summary>
        private void OnSettingsChanged()
        {
            // No recorded names means no event, even after a full reread.
            if (_changedProperties.Count == 0)
            {
                return;
            }

            if (_propertyChanged != null)
            {
                _propertyChanged(
                    this,
                    new PropertyChangeCompletedEventArgs()
                    {
                        PropertiesChanged = new List<string>(_changedProperties)
                    });
            }

            _changedProperties.Clear();
        }
        #endregion

        #region Dispose pattern

        /// <summary>
        /// Diposes the object
        /// </summary>
        /// <param name="disposing">True to dispose</param>
        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "_exitHandle")]
        protected virtual void Dispose(bool disposing)
        {
            // Dispose can be called repeatedly. Only the first call does work.
            if (_disposed)
            {
                return;
            }

            // This is set before the exit event is signalled, so both the wait loop and the retry
            // loop see it once they wake.
            _disposed = true;
            // The finalizer path leaves the thread and handles alone.
            if (disposing)
            {
                if (_exitHandle != null)
                {
                    try
                    {
                        _exitHandle.Set();
                    }
                    catch (ObjectDisposedException)
                    {
                        // The update thread has already ended and closed the exit event.
                    }
                }

                if (_updateThread != null)
                {
                    // Join blocks until the listener thread ends. Calling Dispose from a handler
                    // that runs on that thread would wait on itself.
                    _updateThread.Join();
                }
            }
        }

        /// <summary>
        /// Destroys the object
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer
        /// </summary>
        ~PolicySettingsBase()
        {
            Dispose(false);
        }
        #endregion

        /// <summary>
        /// The event to signal when our update thread should exit
        /// </summary>
        private EventWaitHandle _exitHandle;

        /// <summary>
        /// The actual thread operating on policy changes
        /// </summary>
        private Thread _updateThread;

        /// <summary>
        /// True if we've been disposed
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Describes where to retrieve the policy setting
        /// </summary>
        [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
        [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
        protected internal sealed class PolicySettingAttribute : Attribute
        {
            /// <summary>
            /// Win32 error returned when a key or value does not exist
            /// </summary>
            private const int ErrorFileNotFound = 2;

            /// <summary>
            /// Win32 error returned when access is denied
            /// </summary>
            private const int ErrorAccessDenied = 5;

            /// <summary>
            /// The path part of the complete path, after the policy key for the 
            /// user or machine
            /// </summary>
            private string _path;

            /// <summary>
            /// The value part of the complete path
            /// </summary>
            private string _value;

            /// <summary>
            /// The base registry key where all policies live
            /// </summary>
            private string _basePath = @"Software\Policies\Obrotro\";

            /// <summary>
            /// Instantiated a new PolicySettingAttribute
            /// </summary>
            public PolicySettingAttribute()
            {
                // Unset, this makes read errors fall back to defaults.
                SuppressErrors = true;
            }

            /// <summary>
            /// Gets or sets where to read this setting
            /// </summary>
            public Phase Phase { get; set; }

            /// <summary>
            /// Gets or sets the path part of the complete registry path
            /// </summary>
            public string Path
            {
                get
                {
                    return _path;
                }

                set
                {
                    if (value == null)
                    {
                        // A null Path becomes empty. A Machine setting with no Path then reads
                        // directly under BasePath.
                        value = string.Empty;
                    }

                    if (value.Length > 255)
                    {
                        throw new ArgumentException("Maximum length for a registry key is 255 characters");
                    }

                    _path = value;
                }
            }

            /// <summary>
            /// Gets or sets the value part of the complete registry path
            /// </summary>
            public string Value
            {
                get
                {
                    return _value;
                }

                set
                {
                    if (String.IsNullOrEmpty(value))
                    {
                        throw new ArgumentNullException("value");
                    }

                    if (value.Length > 16383)
                    {
                        throw new ArgumentException("Maximum length for a registry value is 16k characters");
                    }

                    _value = value;
                }
            }

            /// <summary>
            /// Gets or sets a value that indicates whether to return default if
            /// this setting doesn't exist in the registry
            /// </summary>
            public bool SuppressErrors { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether only the GPO setting should
            /// be used, and not the local override values
            /// </summary>
            public bool SuppressLocalDefault { get; set; }

            /// <summary>
            /// Gets or sets the value to use when this setting is not read
            /// from the registry
            /// </summary>
            public object Default { get; set; }

            /// <summary>
            /// Gets or sets the base path portion of the complete registry path
            /// </summary>
            public string BasePath
            {
                get
                {
                    return this._basePath;
                }

                set
                {
                    _basePath = value;
                    // A trailing backslash is always added, so "Software\Policies\X" becomes
                    // "Software\Policies\X\". A null value throws here.
                    if (!_basePath.EndsWith("\\", StringComparison.OrdinalIgnoreCase))
                    {
                        _basePath += '\\';
                    }
                }
            }

            /// <summary>
            /// Reads a value from the registry. Throws if the requested path doesn't exist
            /// </summary>
            /// <typeparam name="T">The type to read</typeparam>
            /// <param name="defaultValue">The value to return when no policy is defined</param>
            /// <param name="policyResult">Where the setting came from</param>
            /// <param name="sessionId">SessionID overriding the Phase setting. -1 to use the SessionID of the current process</param>
            /// <returns>The value from the registry or the default</returns>
            internal T ReadFromRegistry<T>(T defaultValue, int SessionID, out PolicyResult policyResult)
            {
                Tracer.Accessors.Entry(Accessibility.Public, "PolicySettingAttribute", "ReadFromRegistry");
                Tracer.Accessors.Info("PolicySettingAttribute::ReadFromRegistry: defaultValue = {0}, SessionID= {1}", defaultValue, SessionID);

                // Lookup order is policy key, then the local default key unless suppressed, then
                // defaultValue. policyResult tracks which source won.
                policyResult = PolicyResult.EnabledGpo;
                // OpenKey returns null when either the key or the value is missing. It throws only
                // for access denied.
                RegistryHandle key = OpenKey(FullPath(SessionID));

                Tracer.Accessors.Info("PolicySettingAttribute::ReadFromRegistry: key = {0}, SuppressLocalDefault", key, SuppressLocalDefault);

                if (key == null && !SuppressLocalDefault)
                {
                    policyResult = PolicyResult.Local;
                    key = OpenKey(LocalDefaultPath);
                }

                Tracer.Accessors.Info("PolicySettingAttribute::ReadFromRegistry: key = {0}", key);

                if (key == null)
                {
                    policyResult = PolicyResult.Default;
                    Tracer.Accessors.Exit(Accessibility.Public, "PolicySettingAttribute", "ReadFromRegistry, key == null");
                    return defaultValue;
                }

                // The key handle is closed when this block ends, on both the return and a throw.
                using (key)
                {
                    //
                    // Policy exists, try to read it
                    //
                    uint size = 0;
                    RegistryValueKind type;

                    // With a null buffer, this call only reports the value's kind and its byte
                    // size.
                    CheckResult(NativeMethods.RegQueryValueEx(
                        key,
                        Value,
                        IntPtr.Zero,
                        out type,
                        null,
                        ref size));

                    Tracer.Accessors.Info("PolicySettingAttribute::ReadFromRegistry: type = {0}", type);

                    // A value of kind Unknown is treated as not set.
                    if (type == RegistryValueKind.Unknown)
                    {
                        policyResult = PolicyResult.Default;
                        Tracer.Accessors.Exit(Accessibility.Public, "PolicySettingAttribute", "ReadFromRegistry, type == Unknown");
                        return defaultValue;
                    }

                    byte[] data = new byte[size];

                    CheckResult(NativeMethods.RegQueryValueEx(
                        key,
                        Value,
                        IntPtr.Zero,
                        out type,
                        data,
                        ref size));

                    Tracer.Accessors.Exit(Accessibility.Public, "PolicySettingAttribute", "ReadFromRegistry");

                    // (T) unboxes, so the kind must match T exactly. For example, a DWORD yields
                    // Int32, and T of long throws InvalidCastException.
                    return (T)Convert(type, data);
                }
            }

            /// <summary>
            /// Helper to open keys that match a given path
            /// </summary>
            /// <param name="path">The path to open</param>
            /// <returns>An opened key</returns>
            private RegistryHandle OpenKey(string path)
            {
                RegistryHandle key;

                // Errors other than access denied are not thrown. They leave an invalid handle,
                // which becomes null below.
                CheckResult(NativeMethods.RegOpenKeyEx(
                    RegistryHandle.LocalMachine,
                    path,
                    0,
                    RegistryAccess.QueryValue | RegistryAccess.Wow64_64Key,
                    out key));

                if (key == null || key.IsInvalid)
                {
                    return null;
                }

                uint size = 0;
                RegistryValueKind type;
                // The value itself is probed, so a key that lacks it falls through to the local
                // default.
                int result = NativeMethods.RegQueryValueEx(
                    key,
                    Value,
                    IntPtr.Zero,
                    out type,
                    null,
                    ref size);
                CheckResult(result);

                // Other nonzero results still return the key and let the real read proceed.
                if (result == ErrorFileNotFound)
                {
                    // Key	exists, but value doesn't
                    key.Close();
                    return null;
                }

                return key;
            }

            /// <summary>
            /// Determines the full path where the setting is located
            /// </summary>
            /// <returns>The full path</returns>
            internal string FullPath()
            {
                return FullPath(System.Diagnostics.Process.GetCurrentProcess().SessionId);
            }

            /// <summary>
            /// Determines the full path where the setting is located
            /// </summary>
            /// <returns>The full path</returns>
            internal string FullPath(int sessionId)
            {
                switch (Phase)
                {
                    case Phase.Machine:
                        // Example: Path "Foo" with the default BasePath gives
                        // Software\Policies\Obrotro\Foo.
                        return BasePath + Path;

                    case Phase.Session:
                        // Example: session 2 gives Software\Policies\Obrotro\2\Connection\Foo.
                        return BasePath + sessionId + @"\Connection\" + Path;

                    case Phase.User:
                        // Example: session 2 gives Software\Policies\Obrotro\2\User\Foo.
                        return BasePath + sessionId + @"\User\" + Path;

                    default:
                        // Phase.None, or any unlisted phase, has no location.
                        throw new System.InvalidOperationException();
                }
            }

            /// <summary>
            /// Gets the path where the local default settings live
            /// </summary>
            internal string LocalDefaultPath
            {
                get
                {
                    // The local default ignores both BasePath and Phase; only Path matters.
                    return @"Software\Obrotro\GroupPolicy\Defaults\" + Path;
                }
            }

            /// <summary>
            /// Converts the raw setting data into the desired format
            /// </summary>
            /// <param name="type">The registry type</param>
            /// <param name="data">The setting contetnts</param>
            /// <returns>The converted data</returns>
            private static object Convert(RegistryValueKind type, byte[] data)
            {
                switch (type)
                {
                    case RegistryValueKind.String: // Fall through
                    case RegistryValueKind.ExpandString:
                        // Registry strings are UTF-16 and may carry trailing NUL characters, which
                        // are removed here.
                        return Encoding.Unicode.GetString(data).TrimEnd(char.MinValue);

                    case RegistryValueKind.DWord:
                        // Four little-endian bytes become an Int32. Fewer than 4 bytes throws.
                        return BitConverter.ToInt32(data, 0);

                    case RegistryValueKind.QWord:
                        return BitConverter.ToInt64(data, 0);

                    case RegistryValueKind.MultiString:
                        // Drops the final two UTF-16 NULs, which are 4 bytes. For example,
                        // "a\0b\0\0" (10 bytes) keeps "a\0b" and gives ["a","b"]. Data under 4
                        // bytes throws.
                        return Encoding.Unicode.GetString(data, 0, data.Length - 4).Split(char.MinValue);
                }

                // Binary and any other kinds are returned as the raw bytes.
                return data;
            }

            /// <summary>
            /// If needed, throws permission exception
            /// </summary>
            /// <param name="result">The result of registry function call</param>
            private static void CheckResult(int result)
            {
                // Only access denied is turned into an exception. Callers inspect the other codes
                // themselves.
                if (result == ErrorAccessDenied)
                {
                    throw new UnauthorizedAccessException();
                }
            }
        }

        /// <summary>
        /// Describes where to find a setting
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
        protected internal enum Phase
        {
            /// <summary>
            /// Settings are always in the machine policy
            /// </summary>
            Machine = 1,

            /// <summary>
            /// Settings are always in the machine session subkey of the polciy
            /// </summary>
            Session = 2,

            /// <summary>
            /// Settings are always in the user policy
            /// </summary>
            User = 3,

            /// <summary>
            /// None is valid value.
            /// </summary>
            None = 0
        }

        /// <summary>
        /// Holds Windows policy critical sections for its lifetime. Dispose releases them.
        /// </summary>
        internal class PolicyLock : IDisposable
        {
            private IntPtr userHandle = IntPtr.Zero;
            private IntPtr machineHandle = IntPtr.Zero;

            /// <summary>
            /// Initializes a new instance of the PolicyLock class
            /// </summary>
            /// <param name="phases">A list of phases to lock</param>
            [SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
            [SuppressMessage("Microsoft.Interoperability", "CA1404:CallGetLastErrorImmediatelyAfterPInvoke")]
            public PolicyLock(params Phase[] phases)
            {
                Tracer.Accessors.Entry(Accessibility.Public, "PolicySettingsBase", "PolicyLock");

                // User is acquired before machine. EnterCriticalPolicySection blocks until it gets
                // the section and returns zero on failure.
                if (phases.Any(p => (p == Phase.User)))
                {
                    Tracer.Accessors.Info("PolicySettingsBase::PolicyLock Phase.User, acquring lock");
                    userHandle = NativeMethods.EnterCriticalPolicySection(false);
                    Tracer.Accessors.Info("PolicySettingsBase::PolicyLock Phase.User, got lock");
                    if (userHandle == IntPtr.Zero)
                    {
                        Tracer.Accessors.Error("Failed to acquire user policy lock", Marshal.GetLastWin32Error());
                        throw new COMException("Failed to acquire user policy lock", Marshal.GetLastWin32Error());
                    }
                }

                if (phases.Any(p => (p == Phase.Machine)))
                {
                    Tracer.Accessors.Info("PolicySettingsBase::PolicyLock Phase.Machine, acquring lock");
                    machineHandle = NativeMethods.EnterCriticalPolicySection(true);
                    Tracer.Accessors.Info("PolicySettingsBase::PolicyLock Phase.Machine, got lock");
                    if (machineHandle == IntPtr.Zero)
                    {
                        Tracer.Accessors.Error("Failed to acquire machine policy lock", Marshal.GetLastWin32Error());
                        throw new COMException("Failed to acquire machine policy lock", Marshal.GetLastWin32Error());
                    }
                }

                Tracer.Accessors.Exit(Accessibility.Public, "PolicySettingsBase", "PolicyLock");
            }

            #region Dispose pattern
            /// <summary>
            /// Release the locks held
            /// </summary>
            [SuppressMessage("Microsoft.Interoperability", "CA1404:CallGetLastErrorImmediatelyAfterPInvoke")]
            protected virtual void Dispose(bool disposing)
            {
                Tracer.Accessors.Entry(Accessibility.Public, "PolicySettingsBase", "Dispose");

                // Released in the reverse of the acquisition order: machine first, then user.
                if (machineHandle != IntPtr.Zero)
                {
                    if (!NativeMethods.LeaveCriticalPolicySection(machineHandle))
                    {
                        Tracer.Accessors.Error("GroupPolicy.Accessors: LeaveCriticalPolicySection failed: " + Marshal.GetLastWin32Error());
                    }
                }

                if (userHandle != IntPtr.Zero)
                {
                    if (!NativeMethods.LeaveCriticalPolicySection(userHandle))
                    {
                        Tracer.Accessors.Error("GroupPolicy.Accessors: LeaveCriticalPolicySection failed: " + Marshal.GetLastWin32Error());
                    }
                }

                Tracer.Accessors.Exit(Accessibility.Public, "PolicySettingsBase", "Dispose");
            }

            /// <summary>
            /// Disposes the object
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// The finalizer
            /// </summary>
            ~PolicyLock()
            {
                Dispose(false);
            }
            #endregion
        }
    }
}
