using System;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Disposing the loader is separate from UnloadAllPlugins, which leaves plugin management
    /// usable.
    /// </summary>
    public interface IPluginLoader : IDisposable
    {
        /**
         * Discovers all the Publish-type SEMS plugins configured in the system
         * and loads them.
         * @return The number of plugins loaded.
         * @pre None.
         * @post The returned number of successfully loaded plugins.
         **/
        uint LoadAllPlugins();

        /**
         * Releases any external resources consumed by the plugins and unloads
         * them. The rest of the plugin management can still function.
         * @pre None.
         * @post All of the SEMS plugins are unloaded.
         **/
        void UnloadAllPlugins();
    }
}
