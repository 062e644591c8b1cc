using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Threading;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace Obrotro.Fenvavel.DorraZo
{
    /// <summary>
    /// This class provides registry access. Registry is handled as a tree. It has root and paths that are branching into subtrees. 
    /// 
    /// Values are added to cache when they are read from registry. If nothing is changed in the subtree, the cache entry will always have correct value. 
    /// Whenever registry change is detected in a watched subtree, the automatic value cache is cleared. 
    /// 
    /// Value may be in the registry root key or the policy key.
    /// Common usage block:
    ///   policy key access;
    ///   if fails
    ///     root key access;
    ///     
    /// The object must be disposed!
    /// </summary>
    public class RegistryAccess : IRegistryAccess, IDisposable
    {
        object lockObject;

        Dictionary<string, object> automaticValueCache; //cache for read/write values
        Dictionary<string, object> readOnceValueCache;  //cache for read once values

        IRegistryKey registryHiveRoot;  //from what hive we work (HKLM, HKCU, etc)

        /// <summary>
        /// Sets watcher and inner handling for a special registry key part
        /// </summary>
        class RegistryRoot : IDisposable
        {
            string rootPath;          //registry key where watch is registered (under hive root)
            string fullRootpath;      //rootpath relative to hive root, uppercase for comparisons

            IRegistryKey rootKey;     //root key
            Thread watcher;           //watcher thread
            RegistryAccess parent;

            bool disposing;
            object lockObject;

            #region General

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="rootPath">path to key, can be empty (set to hive root)</param>
            /// <param name="parent">"owner" of the root</param>
            public RegistryRoot(string rootPath, RegistryAccess parent)
            {
                // rootPath must not be null. Trimming backslashes and spaces makes "\SOFTWARE\X\ "
                // into "SOFTWARE\X", the same form key names have after the hive name and a
                // backslash.
                this.rootPath = rootPath.Trim(@"\ ".ToCharArray());

                Log.TraceEntryExit("RegistryRoot constructor - root path is '{0}'", 
                    this.rootPath);

                this.parent = parent;
                // fullRootpath is the name the target key reports once opened, for example the
                // hive name + "\SOFTWARE\X", upper-cased for comparison.
                fullRootpath = parent.registryHiveRoot.Name + "\\" + this.rootPath;
                fullRootpath = fullRootpath.ToUpperInvariant();
                
                lockObject = new object();
            }


            /// <summary>
            /// Root key accessor
            /// </summary>
            public IRegistryKey RootKey
            {
                get
                {
                    lock (lockObject)
                    {
                        if (rootKey == null)
                            return null;

                        //let's check that we have right root
                        if (rootKey.Name.ToUpperInvariant() == fullRootpath)
                            return rootKey;
                        
                        return null; //wrong root
                    }
                }
            }

            /// <summary>
            /// Create new value and set it.
            /// The root key is opened for writing, as we do not always have
            /// the used root key opened and we have to check that we set
            /// the value in the right key
            /// WARNING: cache is cleared!
            /// </summary>
            /// <param name="name">Value name</param>
            /// <param name="value">Value to set</param>
            /// <param name="kind">Value kind</param>
            internal void SetValue(string name, object value, RegistryValueKind kind)
            {
                using (IRegistryKey rootKey = parent.registryHiveRoot.OpenSubkey(rootPath, true))
                {
                    // The value is never written into an ancestor; the exact root path must exist.
                    if (rootKey == null)
                        throw new ArgumentException("root registry key not found");

                    rootKey.SetValue(name, value, kind);
                    // The cache is cleared even when the root watcher would also notice the
                    // change, so the next read cannot return the old value.
                    parent.ClearCache();     //cache has to be cleared
                }
            }

            #endregion

#region Watcher

            /// <summary>
            /// Opens nearest key from the path in rootKey parameter.
            /// </summary>
            /// <returns>Nearest key, may return hive root</returns>
            private IRegistryKey OpenNearestKey()
            {
                Log.TraceEntryExit("OpenNearestKey: entry to open {0}", rootPath);
                string parentSubKey = rootPath;
                IRegistryKey key = null;

                //open first directory that does exist
                while (key == null)
                {
                    //try to open the current directory
                    key = parent.registryHiveRoot.OpenSubkey(parentSubKey);

                    //directory wasn't found - go to parent directory
                    if (key == null)
                    {
                        Log.TraceMsg("OpenNearestKey: open '{0}' failed, step back to parent...", 
                            parentSubKey);
                        // The walk goes up one level at a time, for example "A\B\C", then "A\B",
                        // then "A", then the hive root. The hive root is taken to exist, so the
                        // loop always ends.
                        int backslashLocation = parentSubKey.LastIndexOf('\\');

                        if (backslashLocation < 0)
                        {
                            //already at root - we count that root key exists
                            key = parent.registryHiveRoot;
                        }
                        else //not at root yet
                        {
                            //go to parent directory
                            parentSubKey = parentSubKey.Substring(0, backslashLocation);
                        }
                    }
                }

                Log.TraceEntryExit("OpenNearestKey: exit, wanted {0}, opened {1}", 
                    rootPath, key.Name);

                return key;
            }

            /// <summary>
            /// Keyhandler uses watcher thread, this wakes up on registry change, and checks if a directory a "nearer" the root path has emerged.
            /// Exits in case of error or on a disposing event
            /// </summary>
            private void WatchForRegistryChangeThreadBody()
            {
                bool exitThread = false;

                try
                {
                    do  //watch loop
                    {
                        try
                        {
                            //sleep on watch
                            RegistryNotifyFilters regNotifyFilter = RegistryNotifyFilters.NameChange;
                            // The filter always includes NameChange, so new subkeys are noticed.
                            // ValueChange is added only while the exact target key is open; on an
                            // ancestor key, value changes do not affect any cached value.
                            if (rootKey.Name.ToUpperInvariant() == fullRootpath)
                                regNotifyFilter |= RegistryNotifyFilters.ValueChange;  //add value change
                            
                            Log.TraceMsg("Registry watcher thread sleeping watching {0}", rootKey.Name);

                            if (rootKey.WaitForKeyValuesChange(true, regNotifyFilter))
                            {
                                Log.TraceMsg("Registry watcher thread woke up");

                                //wake up, let's take the lock
                                lock (lockObject)
                                {
                                    //check that we have our root
                                    if (rootKey.Name.ToUpperInvariant() == fullRootpath)  
                                    {
                                        Log.TraceMsg("Registry watcher thread clearing cache");

                                        /* We have the right key in place, cache should be cleared */
                                        parent.ClearCache();    //root value changed: clear the automatic value cache
                                    }
                                    else //check if a new directory has been created between the key and the root
                                    {
                                        IRegistryKey newKey = OpenNearestKey();

                                        // Keys on the path share a prefix, so a longer name means
                                        // a deeper existing key. For example, with the target
                                        // HKLM\SOFTWARE\A\B and HKLM\SOFTWARE open, creating A
                                        // makes the nearest key HKLM\SOFTWARE\A.
                                        if (newKey.Name.Length > rootKey.Name.Length)
                                        {
                                            //we have nearer root key
                                            if (rootKey != parent.registryHiveRoot)
                                                rootKey.Close();    //close the old root key
                                            rootKey = newKey;
                                            parent.ClearCache();    //values cached while on the old key may be stale

                                            // The exact key now exists, so this thread stops. The
                                            // next CheckForRoot that asks for a watcher finds
                                            // watcher null and starts a new thread on this key,
                                            // and that thread also watches value changes.
                                            if (rootKey.Name.ToUpperInvariant() == fullRootpath)
                                                exitThread = true;    //we have an exact path match - no need to keep running (value watcher will take care of value)
                                        }
                                        else if (newKey != parent.registryHiveRoot)
                                            newKey.Close();     //we do not need this, dispose it
                                    }
                                }
                            }
                        }
                        catch (RegKeyDeletedException)
                        {
                            //our root key was deleted
                            parent.ClearCache();    //cache should have been cleared, but let's clear it to be sure
                            // Once the root key is deleted, this watcher stops. watcher is reset
                            // in finally so a later check can start another one.
                            lock (lockObject)
                            {
                                if (rootKey != null && rootKey != parent.registryHiveRoot)
                                    rootKey.Close();    //release the deleted key
                                rootKey = null;         //a later check reopens the nearest key
                            }
                            exitThread = true;      //exit thread, as the root has been deleted
                        }
                        catch (ObjectDisposedException)
                        {
                            //our root key was deleted, dispose has been used
                            parent.ClearCache();    //cache should have been cleared, but let's clear it to be sure
                            exitThread = true;      //exit thread, as the root has been deleted
                        }
                        catch (Exception ex)
                        {
                            //something went terribly wrong
                            Log.TraceErr("Registry watcher thread for key {0} failed with exception :\n{1}", rootKey.Name, ex);
                        }
                    }
                    while (!disposing && !exitThread);
                }
                finally
                {

                    lock (lockObject)
                    {
                        // The Pulse has to happen while holding lockObject; it releases Dispose
                        // from Monitor.Wait. watcher is reset whenever the thread ends, so a later
                        // CheckForRoot can start a fresh watcher and Dispose does not wait for a
                        // thread that has already finished.
                        Monitor.Pulse(lockObject);     //container can be disposed - lockObject has been released here
                        watcher = null;
                    }
                }

                Log.TraceEntryExit("Registry watcher thread exits");
            }

            /// <summary>
            /// Check for nearest key
            /// </summary>
            /// <param name="needWatcher">True if root path does not exist</param>
            /// <returns>True if root key found, not necessarily the path key</returns>
            public bool CheckForRoot(bool needWatcher, string watcherName)
            {
                lock (lockObject)
                {
                    //check for root key
                    if (rootKey == null && !string.IsNullOrEmpty(rootPath))
                    {
                        rootKey = OpenNearestKey();
                        // Only an ancestor exists, so a watcher is forced whatever the cache
                        // setting. Without it the key would never be reopened when it is created
                        // later.
                        if (rootKey.Name.ToUpperInvariant() != fullRootpath)
                           needWatcher = true;
                    }

                    //do we need watcher
                    if (watcher == null && rootKey != null)
                    {
                        if (needWatcher)
                        {
                            watcher = new Thread(new ThreadStart(WatchForRegistryChangeThreadBody));
                            watcher.Name = watcherName;
                            watcher.IsBackground = true;
                            watcher.Start();
                        }
                    }
                }

                // RootKey is null unless the exact path key is open, so this returns false while
                // only an ancestor exists.
                return (RootKey != null);
            }
#endregion

#region Dispose

            /// <summary>
            /// IDispose implementation
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool isDisposing)
            {
                // disposing is set before taking the lock, so the watcher loop stops at its next
                // check even if it is not waiting on the key.
                disposing = true;
                if (isDisposing)
                {
                    lock(lockObject)
                    {
                        if (rootKey != null)
                        {
                            rootKey.Close();
                            if (watcher != null)
                            {
                                // Monitor.Wait releases lockObject so the watcher can enter its
                                // finally block, and returns when the watcher's Pulse arrives.
                                // rootKey is closed just before this, and the watcher treats an
                                // ObjectDisposedException from that key as a reason to stop its
                                // loop.
                                Monitor.Wait(lockObject);    //wait for watcher to release the key
                                watcher = null;
                            }
                            rootKey = null;
                        }
                    }
                }
            }
#endregion
        }

        RegistryRoot nonPolicyRoot;     //root key that is not policy
        RegistryRoot policyRoot;        //root key policy cache

        bool disposing;
        bool initialised;

        #region General

        /// <summary>
        /// Constructor for the service
        /// </summary>
        /// <param name="hive">Registry hive</param>
        public RegistryAccess(RegistryHive hive) : this(new Win32Registry(), hive)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="registry">IRegistry object infront of the registry (IRegistry)</param>
        /// <param name="hive">Registry hive</param>
        internal RegistryAccess(IRegistry registry, RegistryHive hive)
        {
            lockObject = new object();
            automaticValueCache = new Dictionary<string, object>();
            readOnceValueCache = new Dictionary<string, object>();

            //registry hive that will be used
            switch (hive)
            {
                case RegistryHive.ClassesRoot:
                    registryHiveRoot = registry.ClassesRoot;
                    break;

                case RegistryHive.CurrentConfig: 
                    registryHiveRoot = registry.CurrentConfig;
                    break;

                case RegistryHive.CurrentUser:
                    registryHiveRoot = registry.CurrentUser;
                    break;

                case RegistryHive.DynData:
                    registryHiveRoot = registry.DynData;
                    break;

                case RegistryHive.LocalMachine:
                    registryHiveRoot = registry.LocalMachine;
                    break;

                case RegistryHive.PerformanceData:
                    registryHiveRoot = registry.PerformanceData;
                    break;

                case RegistryHive.Users:
                    registryHiveRoot = registry.Users;
                    break;
            }
        }

        /// <summary>
        /// Clears cache
        /// </summary>
        internal void ClearCache()
        {
            lock (lockObject)
            {
                // Only the automatic cache is cleared. The read-once cache is emptied only in
                // Initialise, which can run once, so read-once values never change after the first
                // read.
                automaticValueCache.Clear();
            }
        }

        /// <summary>
        /// check if there's been changes in registry path structure
        /// </summary>
        /// <param name="cache">cache control</param>
        /// <returns>true if reading can be done</returns>
        private bool CheckRegRootExistance(RegistryAccessCacheSetting cache)
        {
            // Before Initialise or after Dispose, reads return null (or the default). Writes throw
            // in the same states.
            if (disposing)
                return false;   //return empty values if disposing

            //let's check if the object has initialised
            if (!initialised)
                return false;

            //watchers are only requested for automatically cached values
            bool noWatch = (cache != RegistryAccessCacheSetting.Automatic);

            //can we read the policy root
            bool policyRootOk = policyRoot.CheckForRoot(! noWatch, "Policy Registry Watcher");

            //can we read normal registry
            bool regRootOk = nonPolicyRoot.CheckForRoot(! noWatch, "Non Policy Registry Watcher");

            //return true if either of them worked
            return policyRootOk || regRootOk;
        }

        /// <summary>
        /// check if there's been changes in registry path structure - no access to policy registry
        /// </summary>
        private void CheckRegRootExistance()
        {
            // Writes go only to the local key, so the policy root is not checked.
            if (disposing || !initialised)
                throw new InvalidOperationException("Wrong state for registry access");

            //can we read normal registry
            if (!nonPolicyRoot.CheckForRoot(false, "Non Policy Registry Watcher"))
                throw new ArgumentException("registry key not found");
        }
#endregion

        #region Init

        /// <summary>
        /// Initialises the object
        /// </summary>
        /// <param name="registryRootPath">Path of the registry value watcher</param>
        /// <param name="policyRegistryRootPath">Path of the policy watcher</param>
        public void Initialise(string registryRootPath, string policyRegistryRootPath)
        {
            Log.TraceEntryExit("Registry access initialise, root='{0}', policy root={1}", registryRootPath, policyRegistryRootPath);


            //just some quick checks
            if (string.IsNullOrEmpty(registryRootPath))
                throw new ArgumentNullException("registryRootPath");

            if (disposing)
                throw new ObjectDisposedException("already disposed");

            if (initialised)
                throw new InvalidOperationException("already initialised");                    

            //set up registry roots
            nonPolicyRoot = new RegistryRoot(registryRootPath, this);
            // Both roots are created only after the state checks, so a failed call leaves the
            // object uninitialised.
            policyRoot = new RegistryRoot(policyRegistryRootPath, this);

            //clear caches
            automaticValueCache.Clear();
            readOnceValueCache.Clear();

            //done
            initialised = true;
            Log.TraceEntryExit("Registry access initialise exit");
        }
        #endregion

#region Reads

        /// <summary>
        /// Reads value from registry. This method may modify cache and start watcher threads. Returns null if the
        /// value could not be read. Specified path is relative to registry root.
        ///
        /// Read order:
        /// 1) read the policy location ([policy root]\\[path])
        /// 2) if no value, read the local registry location ([root]\\[path])
        /// </summary>
        /// <param name="valuePath">Path to the value (relative to the root or the policy root)</param>
        /// <param name="cache">If set to yes then the value is read only once and then the cached value is provided the next time it is read</param>
        /// <returns>Value read, of any type, is null if the value was not available</returns>
        public object ReadValue(string valuePath, RegistryAccessCacheSetting cache)
        {
            //check that the cache on the path
            if (!CheckRegRootExistance(cache))
                return null;

            object value = null;

            Dictionary<string, object> tempCache = null;
            bool checkCache = false;

            //figure out the cache
            if (cache != RegistryAccessCacheSetting.AlwaysRead)
            {
                if (cache == RegistryAccessCacheSetting.ReadOnce)
                    tempCache = readOnceValueCache;
                else
                    tempCache = automaticValueCache;
                checkCache = true;
            }
            if (checkCache)
            {
                //first check the cache
                lock (lockObject)
                {
                    if (tempCache.TryGetValue(valuePath, out value))
                    {
                        return value;  //value found in cache
                    }
                    Log.TraceMsg("{0} is not in the registry access cache", valuePath);
                }
            }

            //Cache not used
            //split to path + value
            string[] partList = valuePath.Split('\\');

            //name itself
            string valueName = partList[partList.Length - 1];

            //rest of the path
            string subPath = string.Empty;

            if (partList.Length > 1)
                subPath = string.Join(@"\", partList, 0, partList.Length - 1);
            
            //first check the policy registry
            if (policyRoot.RootKey != null)
            {                
                try
                {
                    if (!string.IsNullOrEmpty(subPath))
                    {
                        using (IRegistryKey tempKey = policyRoot.RootKey.OpenSubkey(subPath, false))
                        {
                            if (tempKey != null)
                                value = tempKey.GetValue(valueName);                            
                        }                            
                    }
                    else //the root is watched
                    {
                        value = policyRoot.RootKey.GetValue(valueName);                        
                    }   
                    // A policy value returns here without being stored in any cache, so every read
                    // of a policy-set value goes to the registry.
                    if (value != null)
                        return value;
                }
                catch (ArgumentException ex)
                {
                    /* Failing is fine - we will just take the value from root policy */
                    Log.TraceMsg("Failed to get registry item {0} from policy key: \n{1}", valuePath, ex);
                }
                catch (System.Security.SecurityException ex)
                {
                    /* Security failure - can happen on access to policy keys - fine */
                    Log.TraceMsg("Failed to get registry item {0} from policy key: \n{1}", valuePath, ex);
                }
            }                        

            //non policy loop
            if (nonPolicyRoot.RootKey != null)
            {
                if (!string.IsNullOrEmpty(subPath))
                {
                    using (IRegistryKey tempKey = nonPolicyRoot.RootKey.OpenSubkey(subPath, false))
                    {
                        if (tempKey != null)
                            value = tempKey.GetValue(valueName);
                    }
                }
                else //the root is watched
                    value = nonPolicyRoot.RootKey.GetValue(valueName);
               
            }

            // Null results are not cached, so a missing value is looked up again on every call
            // unless the default-value overload stores a default.
            if (value != null && tempCache != null)    //if cache is used
            {
                lock (lockObject)
                {
                    Log.TraceMsg("adding {0} value '{1}' to the registry access cache", valuePath, value);
                    tempCache[valuePath] = value;   //add value to the readcache
                }
            }

            return value;
        }

        /// <summary>
        /// Same as normal read but allows specifying the default value
        /// </summary>
        /// <param name="valuePath">Registry value location</param>
        /// <param name="cache">If set to yes then the value(including defaults) is read only once and then the cached value is provided the next time it is read</param>
        /// <param name="defaultValue">Value to return if the given value is not present</param>
        /// <returns>Value read from registry path</returns>
        public object ReadValue(string valuePath, RegistryAccessCacheSetting cache, object defaultValue)
        {
            // When neither root is available, the default is returned without being cached.
            if (!CheckRegRootExistance(cache))
                return defaultValue;


            object readValue = ReadValue(valuePath, cache);

            if (readValue == null)
            {
                readValue = defaultValue;
                // The default is cached under the value path. Later reads with the same setting,
                // including through the overload without a default, return it until the cache is
                // cleared. ReadOnce defaults stay for the object's lifetime.
                if (cache != RegistryAccessCacheSetting.AlwaysRead)
                {
                    Dictionary<string, object> tempCache;
                    if (cache == RegistryAccessCacheSetting.ReadOnce)
                        tempCache = readOnceValueCache;
                    else
                        tempCache = automaticValueCache;
                    
                    lock (lockObject)
                    {
                        Log.TraceMsg("adding {0} default value '{1}' to the registry access cache", valuePath, readValue);
                        tempCache[valuePath] = readValue;   //put the value to cache
                    }
                }
            }

            return readValue;
        }

        /// <summary>
        /// Writes a value
        /// WARNING: The policy registry is not affected by the call
        /// </summary>
        /// <param name="valuePath">Path of the value relative to registry root</param>
        /// <param name="value">Value to write</param>
        /// <param name="kind">Value kind</param>
        public void WriteValue(string valuePath, object value, RegistryValueKind kind)
        {
            //check that we're in sync with the registry
            CheckRegRootExistance();

            //split to path + value
            string[] partList = valuePath.Split('\\');

            //name itself
            string valueName = partList[partList.Length - 1];

            //rest of the path
            string subPath = string.Empty;

            if (partList.Length > 1)
                subPath = string.Join(@"\", partList, 0, partList.Length - 1);

            if (!string.IsNullOrEmpty(subPath))
            {
                // The local root was found when checked above, so RootKey is non-null here. The
                // subkey must already exist, and it is opened for writing.
                using (IRegistryKey rootSubKey = nonPolicyRoot.RootKey.OpenSubkey(subPath, true))
                {
                    if (rootSubKey == null) 
                        throw new ArgumentException("registry key not found");
                    
                    //Write value
                    rootSubKey.SetValue(valueName, value, kind);

                    // The whole automatic cache is cleared, not just this entry. A value already
                    // cached as ReadOnce still returns its old content after this write.
                    ClearCache();   //clear cache after a write operation
                }
            }
            else //the root is watched
                nonPolicyRoot.SetValue(valueName, value, kind);                
        }
#endregion

#region Dispose

        /// <summary>
        /// This object must be disposed
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            disposing = true;   //mark disposing on the object

            if (isDisposing)
            {
                // Each root's Dispose blocks until its watcher has let go of the key, so the two
                // roots are torn down one after the other.
                if (policyRoot != null)
                {
                    policyRoot.Dispose();   //dispose the watcher
                    policyRoot = null;
                }
                if (nonPolicyRoot != null)
                {
                    nonPolicyRoot.Dispose();    //dispose the watcher
                    nonPolicyRoot = null;
                }
            }
        }
#endregion
    }

    /// <summary>
    /// Registry key deleted exception
    /// </summary>
    public class RegKeyDeletedException : Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message"></param>
        public RegKeyDeletedException(string message) : base(message) 
        {
        }
    }
}
