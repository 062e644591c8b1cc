/*
 * Supplies one configuration key, ThreadShutdownTimeout, from the embedded resource set
 * Obrotro.Portica.ConfigPortica. A shared ResourceManager, created on first use, serves the lookup
 * in the current UI culture. A missing key gives null.
 */
namespace Obrotro.Portica {
    /// <summary>
    ///   Configuration setting paths (below the Config root) kept as string resources, like ConfigSession.
    /// </summary>
    internal class ConfigPortica {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                // Built once and then reused. The check is not locked, so two concurrent first
                // reads build equivalent managers.
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("Obrotro.Portica.ConfigPortica", typeof(ConfigPortica).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// The value comes back as a string; parsing it as a timeout is up to the caller.
        /// </summary>
        internal static string ThreadShutdownTimeout {
            get {
                return ResourceManager.GetString("ThreadShutdownTimeout", resourceCulture);
            }
        }
    }
}
