/*
 * Supplies two configuration keys, CgpPortNumber and CgpTimeout, from the embedded resource set
 * Obrotro.Portica.Configuration.ConfigSystem. Each is looked up by its property name through a
 * lazily created shared ResourceManager in the current UI culture, and a missing key gives null.
 */
namespace Obrotro.Portica.Configuration {
    /// <summary>
    ///   Configuration setting paths (below the Config root) kept as string resources, like ConfigSession.
    /// </summary>
    internal class ConfigSystem {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    // The base name carries the Configuration namespace, matching where the
                    // resource is embedded.
                    resourceMan = new global::System.Resources.ResourceManager("Obrotro.Portica.Configuration.ConfigSystem", typeof(ConfigSystem).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Both values come back as strings; converting them to a port number or a timeout is left
        /// to callers.
        /// </summary>
        internal static string CgpPortNumber {
            get {
                return ResourceManager.GetString("CgpPortNumber", resourceCulture);
            }
        }

        internal static string CgpTimeout {
            get {
                return ResourceManager.GetString("CgpTimeout", resourceCulture);
            }
        }
    }
}
