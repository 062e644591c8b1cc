using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Globalization;

using Obrotro.Euem.Sems.ComLibrary;
using Obrotro.Euem.Sems.Library.Tracing;
using Obrotro.Euem.Sems.Library.Logging;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Manages loading of plugins according to the Plugin Loader configuration.
    /// </summary>
    internal class PluginLoader : IPluginLoader, IDisposable
    {
        /// <summary>The Plugin Loader's registry subkey.  Each subkey is the ID
        /// of a plugin and contains the details of that plugin.</summary>
        public const string PluginsSubkey = "Plugins";

        /// <summary>
        /// The name of the key in the plugin config specifying the plugin's
        /// assembly file.
        /// </summary>
        public const string AssemblyFileEntry = "AssemblyFile";

        private readonly ISemsMetricsPublisher publisher;
        private readonly ISemsTrace trace;
        private readonly ISemsLog log;
        private readonly ICollection<PluginRecord> plugins;
        private readonly ISemsRegistryAccessor registryAccessor;
        /// <summary>
        /// Set before unloading in Dispose, so a repeated Dispose returns early and does not
        /// dispose the plugins twice.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Counts failures from both loading and initialising. Only LoadAllPlugins resets it, by
        /// assigning this field directly.
        /// </summary>
        private UInt32 pluginsThatFailedToLoadCount;
        private ISemsObjectFactory factory;

        /// <summary>
        /// Creates a PluginLoader which will use the provided publisher for
        /// publishing on behalf of the plugins it creates.
        /// </summary>
        /// <param name="factory">Object factory for creating some objects.</param>
        /// <param name="publisher">publisher to be given to plugins it creates</param>
        /// <param name="registryAccessor">registry accessor for the plugin loader's own configuration</param>
        internal PluginLoader(ISemsObjectFactory factory, ISemsMetricsPublisher publisher,
            ISemsRegistryAccessor registryAccessor)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }
            if (publisher == null)
            {
                throw new ArgumentNullException("publisher");
            }
            if (registryAccessor == null)
            {
                throw new ArgumentNullException("registryAccessor");
            }

            this.factory = factory;
            this.trace = factory.CreateISemsTrace();
            this.log = factory.SemsLog;
            this.publisher = publisher;
            this.registryAccessor = registryAccessor;
            this.plugins = new List<PluginRecord>();
        }

        /// <summary>
        /// Calls Dispose(true) then suppress finalization (ie performs the actual disposal and suppresses
        /// finalization if finalizer exists).
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly")]
        void IDisposable.Dispose()
        {
            // No finalizer is declared, so Dispose(false) is never called. The disposing flag is
            // therefore not checked.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes of any IDisposable resources used by this object.
        /// No-op if this object has already been disposed.
        /// </summary>
        /// <param name="disposing">true iff in a call to Dispose, not a finalizer</param>
        protected virtual void Dispose(bool disposing)
        {
            // if called in a finaliser, never called as it is not declared
            // and, obviously, if we have been already disposed we have nothing more to do.
            if (this.disposed)
            {
                return;
            }

            // we need to set disposed before we release any resources
            // (stops us trying to double-release)
            this.disposed = true;

            // this should always have been done whatever happens, so
            // its an error if its not been done
            this.InternalUnloadAllPlugins();
        }

        /// <summary>
        /// Loads all plugins configured in the registry.
        /// </summary>
        /// <returns>the number of plugins that were successfully loaded</returns>
        [SuppressMessage(
            "Microsoft.Globalization",
            "CA1303:Do not pass literals as localized parameters",
            MessageId = "Obrotro.Euem.Sems.Library.Tracing.SemsTrace.WriteLine(Obrotro.Euem.Sems.Library.Tracing.SemsTraceComponent,Obrotro.Euem.Sems.Library.Tracing.SemsTraceMetric,System.String,System.Object[])",
            Justification = "Converts arguments to invariant strings before writing."),
        ]
        public UInt32 LoadAllPlugins()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("PluginLoader");
            }

            // A missing Plugins subkey counts as an installation fault and throws. An empty subkey
            // is fine and simply loads zero plugins.
            ISemsRegistryAccessor pluginsRegistry = this.registryAccessor.OpenSubKey(PluginsSubkey);

            if (pluginsRegistry == null)
            {
                string message = string.Format(
                    CultureInfo.CurrentCulture,
                    "Failed to load the Plugin Loader's registry subkey '{0}'.  This should be present at installation.",
                    PluginsSubkey);
                this.trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated, message);
                throw new PluginLoaderException(message);
            }

            List<PluginRecord> pluginLoadFailures = new List<PluginRecord>();

            // First, get everything loaded
            foreach (string pluginName in pluginsRegistry.SubKeys)
            {
                this.trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated,
                    "Loading plugin {0}",
                    pluginName);

                PluginRecord newPRec = new PluginRecord(pluginName);
                // The record is added before loading so the failure path can find and remove it.
                // It is removed only after the loop, because this.plugins must not change while
                // other code may be iterating it.
                this.plugins.Add(newPRec);

                try
                {
                    // If OpenSubKey throws, configAccessor stays null, and the cleanup loop below
                    // then skips disposing it.
                    newPRec.configAccessor = pluginsRegistry.OpenSubKey(pluginName);
                    LoadAssembly(newPRec);
                }
#              pragma warning disable 1058
                catch (Exception e)
#              pragma warning restore 1058
                {
                    // most commonly from assembly loading, but don't stop
                    // here
                    this.trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated,
                        "Exception during plugin discovery: {0}",
                        e);

                    this.log.LogWarning(LogId.PluginLoaderFailed, pluginName);

                    pluginLoadFailures.Add(newPRec);
                    // Failed records stay in this.plugins until after the registry handle is
                    // disposed, and are removed below.
                    continue;
                }
            }

            pluginsRegistry.Dispose();

            // Now maybe remove some plugins
            this.pluginsThatFailedToLoadCount = (UInt32)pluginLoadFailures.Count;

            foreach (PluginRecord f in pluginLoadFailures)
            {
                // The record is dropped without disposing pluginInstance. LoadAssembly creates the
                // instance last, so a failed load has none to dispose.
                if (f.configAccessor != null)
                {
                    f.configAccessor.Dispose();
                }
                this.plugins.Remove(f);
            }

            this.trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated,
                "Discovered {0} plugins and successfully loaded {1}",
                this.plugins.Count + this.pluginsThatFailedToLoadCount, this.plugins.Count);

            UInt32 rc = (UInt32)this.plugins.Count;

            // With zero plugins loaded, initialisation is skipped and 0 is returned.
            if (rc > 0)
            {
                rc = this.InitializeAllPlugins();
            }

            return rc;
        }

        /// <summary>
        /// Initialize all the plugins that have been loaded.  This code also removes any plugins that failed to
        /// initialize.
        /// </summary>
        /// <returns> the number of plugins initialised, where zero indicates initialization failure </returns>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "If any plugin cannot be loaded, simply ignore it.  Continue loading regardless."),
        ]
        [SuppressMessage(
            "Microsoft.Globalization",
            "CA1303:Do not pass literals as localized parameters",
            MessageId = "Obrotro.Euem.Sems.Library.Tracing.SemsTrace.WriteLine(Obrotro.Euem.Sems.Library.Tracing.SemsTraceComponent,Obrotro.Euem.Sems.Library.Tracing.SemsTraceMetric,System.String,System.Object[])",
            Justification = "Converts arguments to invariant strings before writing."),
        ]
        private UInt32 InitializeAllPlugins()
        {
            List<PluginRecord> failedCandidates = new List<PluginRecord>();
            // Failures are collected and removed after this loop, because removing from
            // this.plugins inside the foreach would invalidate the enumerator.
            foreach (PluginRecord p in this.plugins)
            {
                try
                {
                    this.trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated,
                        "Initialising {0}", p.name);
                    p.pluginInstance.Initialize(this.publisher, p.configAccessor);
                }
                catch (Exception e)
                {
                    this.trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated,
                            "Exception during plugin initialization: {0}",
                            e);

                    this.log.LogWarning(LogId.PluginLoaderFailed, p.name);

                    failedCandidates.Add(p);
                }
            }

            this.pluginsThatFailedToLoadCount += (UInt32)failedCandidates.Count;

            foreach (PluginRecord f in failedCandidates)
            {
                try
                {
                    // A failing Dispose is logged but does not stop the config handle being
                    // released or the record being removed.
                    f.pluginInstance.Dispose();
                }
                catch (Exception e)
                {
                    this.trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated,
                        "Failed plugin {0} threw an exception during plugin dispose: {1}",
                        f.name, e);
                }

                f.configAccessor.Dispose();
                this.plugins.Remove(f);
            }

            this.trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated,
                "Finished initializing plugins; {0} of {1} successfully initialised",
                this.plugins.Count, this.plugins.Count + failedCandidates.Count);

            if (this.plugins.Count == 0)
            {
                this.trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated,
                    "All plugins failed initialization");
            }

            return (uint)this.plugins.Count;
        }

        /// <summary>
        /// Unloads any currently-loaded plugins.  Returns normally if no plugins are loaded.
        /// </summary>
        public void UnloadAllPlugins()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("PluginLoader");
            }

            this.InternalUnloadAllPlugins();
        }

        /// <summary>
        /// Unloads any currently-loaded plugins, without checking if they have been disposed.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Best effort is being made to unload plugins, but failure should not count as failure"),
        ]
        [SuppressMessage(
            "Microsoft.Globalization",
            "CA1303:Do not pass literals as localized parameters", // Justification in source
            MessageId = "Obrotro.Euem.Sems.Library.Logging.SemsLog.LogWarning(Obrotro.Euem.Sems.Library.Logging.LogId,System.String[])",
            Justification = "The type name reported is not localisable"),
        ]
        private void InternalUnloadAllPlugins()
        {
            // Each plugin's config handle is disposed even when its Dispose throws, and the list
            // is cleared afterwards, so a second call does nothing.
            foreach (PluginRecord plugin in this.plugins)
            {
                try
                {
                    this.trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated,
                        "Unloading plugin '{0}'", plugin.pluginInstance);
                    plugin.pluginInstance.Dispose();
                }
                catch (Exception e)
                {
                    this.trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated,
                        "Unloading of plugin '{0}' failed: {1}",
                        plugin.pluginInstance, e);
                    // type name is not localisable
                    this.log.LogWarning(LogId.PluginLoaderUnloadFailed, plugin.pluginInstance.GetType().ToString());
                }

                plugin.configAccessor.Dispose();
            }

            this.plugins.Clear();
        }


        /// <summary>
        /// Loads the plugin's implementation assembly file, and creates an instance
        /// of the plugin implementation class within.  If any exception is thrown out of
        /// here, everything must be left in a pristine state.
        /// </summary>
        /// <param name="plugin">The plugin record to give the new instance to</param>
        [SuppressMessage(
            "Microsoft.Globalization",
            "CA1303:Do not pass literals as localized parameters",
            MessageId = "Obrotro.Euem.Sems.Library.Tracing.SemsTrace.WriteLine(Obrotro.Euem.Sems.Library.Tracing.SemsTraceComponent,Obrotro.Euem.Sems.Library.Tracing.SemsTraceMetric,System.String,System.Object[])",
            Justification = "Converts to invariant strings before writing message"),
        ]
        private void LoadAssembly(PluginRecord plugin)
        {
            string assemblyFile = plugin.configAccessor.GetStringEntry(AssemblyFileEntry);

            this.trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated,
                "Loading assembly file '{0}' for plugin '{1}'", assemblyFile, plugin.name);

            // LoadFrom takes the path exactly as stored in the registry. A missing entry or a bad
            // file throws here, and the caller logs it as a load failure.
            Assembly assembly = System.Reflection.Assembly.LoadFrom(assemblyFile);

            Boolean createdPlugin = false;

            // GetTypes can throw ReflectionTypeLoadException when some types fail to load. That
            // exception counts as a load failure of the whole plugin.
            foreach (Type candidateClass in assembly.GetTypes())
            {
                // IsAssignableFrom also matches interfaces and abstract classes. Such types are
                // skipped, as they cannot be instantiated.
                if (typeof(ISemsPublishPlugin).IsAssignableFrom(candidateClass) && !candidateClass.IsAbstract)
                {
                    // found a plugin

                    if (createdPlugin)
                    {
                        // second or subsequent
                        this.trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated,
                            "Secondary plugin {0} in the assembly for plugin '{1}'", candidateClass, plugin.name);

                        // warning to say that assembly contained a second plugin, which is ignored
                        this.log.LogWarning(LogId.PluginLoaderDuplicate, plugin.name);
                    }
                    else
                    {
                        this.trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated,
                            "Creating {0} instance for plugin '{1}'", candidateClass, plugin.name);

                        // first, so construct
                        plugin.pluginInstance = (ISemsPublishPlugin)this.factory.CreatePluginInstance(candidateClass);

                        this.trace.WriteLine(SemsTraceComponent.PluginManagement, SemsTraceMetric.NotMetricRelated,
                            "Plugin {0} loaded successfully", plugin.pluginInstance);

                        createdPlugin = true;
                    }
                }
            }

            // An assembly without any ISemsPublishPlugin type is a load failure. With more than
            // one, only the first type GetTypes returns is used.
            if (!createdPlugin)
            {
                throw new PluginLoaderException(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    "The plugin assembly '{0}' did not contain a class that implements the IPlugin interface.",
                    assemblyFile));
            }
        }



        // ----------------------------------------------------------------------
        #region testing
        internal UInt32 PluginsThatFailedToLoadCount
        {
            get { return this.pluginsThatFailedToLoadCount; }
        }

        internal Int32 PluginCount
        {
            get { return this.plugins.Count; }
        }
        #endregion
        // ----------------------------------------------------------------------



        /// <summary>
        /// An entry for a plugin that keeps track of its name, unique instance (while
        /// active) and config.
        /// </summary>
        private class PluginRecord
        {
            public string name;

            public ISemsPublishPlugin pluginInstance;
            public ISemsRegistryAccessor configAccessor;

            /// <summary>
            /// Create a plugin record.
            /// </summary>
            /// <param name="name">
            /// Name of the plugin.
            /// </param>
            public PluginRecord(string name)
            {
                this.name = name;
            }
        }
    }
}
