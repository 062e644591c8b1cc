/*
 * Exposes client-related configuration keys as static string properties, each looked up in the
 * embedded resource set Obrotro.Portica.ConfigClient by a key equal to the property's own name.
 * The ResourceManager is built on first use and kept in a static field, and every property reads
 * through it with resourceCulture. Nothing in the class assigns resourceCulture, so every lookup
 * uses the calling thread's current UI culture. A key absent from the resources yields null rather
 * than an exception.
 */
namespace Obrotro.Portica {
    /// <summary>
    ///   Configuration setting paths (below the Config root) kept as string resources, like ConfigSession.
    /// </summary>
    internal class ConfigClient {

        /// <summary>
        /// Stays null until the first property read creates it; later reads reuse the same
        /// instance.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;

        /// <summary>
        /// Left null, and passing null to GetString makes the lookup use CurrentUICulture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                // The check takes no lock, so first reads on two threads at once may each build a
                // manager; both load the same resources and return the same strings.
                if (object.ReferenceEquals(resourceMan, null)) {
                    // The base name must match the embedded resource name including its namespace,
                    // and the resources are searched for in the assembly that holds this class.
                    resourceMan = new global::System.Resources.ResourceManager("Obrotro.Portica.ConfigClient", typeof(ConfigClient).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Every property below follows one pattern: the resource key is a literal equal to the
        /// property name. Renaming a property alone leaves its lookup intact, but renaming the key
        /// in the resources makes that property return null.
        /// </summary>
        internal static string Address {
            get {
                return ResourceManager.GetString("Address", resourceCulture);
            }
        }

        internal static string AddressFamily {
            get {
                return ResourceManager.GetString("AddressFamily", resourceCulture);
            }
        }

        /// <summary>
        /// BuildNumber, like every value here, comes back as a string; any conversion to a number
        /// is left to the caller.
        /// </summary>
        internal static string BuildNumber {
            get {
                return ResourceManager.GetString("BuildNumber", resourceCulture);
            }
        }

        internal static string Directory {
            get {
                return ResourceManager.GetString("Directory", resourceCulture);
            }
        }

        internal static string DisableCtrlAltDel {
            get {
                return ResourceManager.GetString("DisableCtrlAltDel", resourceCulture);
            }
        }

        internal static string DoubleClick {
            get {
                return ResourceManager.GetString("DoubleClick", resourceCulture);
            }
        }

        internal static string EnableWindowsKey {
            get {
                return ResourceManager.GetString("EnableWindowsKey", resourceCulture);
            }
        }

        internal static string EncodingType {
            get {
                return ResourceManager.GetString("EncodingType", resourceCulture);
            }
        }

        internal static string EncryptionLevel {
            get {
                return ResourceManager.GetString("EncryptionLevel", resourceCulture);
            }
        }

        internal static string HardwareId {
            get {
                return ResourceManager.GetString("HardwareId", resourceCulture);
            }
        }

        /// <summary>
        /// HighestVersion and LowestVersion are separate keys, and nothing here checks or relates
        /// the two values.
        /// </summary>
        internal static string HighestVersion {
            get {
                return ResourceManager.GetString("HighestVersion", resourceCulture);
            }
        }

        internal static string HorizontalResolution {
            get {
                return ResourceManager.GetString("HorizontalResolution", resourceCulture);
            }
        }

        internal static string IcaBufferLength {
            get {
                return ResourceManager.GetString("IcaBufferLength", resourceCulture);
            }
        }

        internal static string InputLocale {
            get {
                return ResourceManager.GetString("InputLocale", resourceCulture);
            }
        }

        /// <summary>
        /// IsAutoReconnect, IsPassthrough and IsSeamless return strings like all the other
        /// properties, not booleans.
        /// </summary>
        internal static string IsAutoReconnect {
            get {
                return ResourceManager.GetString("IsAutoReconnect", resourceCulture);
            }
        }

        internal static string IsPassthrough {
            get {
                return ResourceManager.GetString("IsPassthrough", resourceCulture);
            }
        }

        internal static string IsSeamless {
            get {
                return ResourceManager.GetString("IsSeamless", resourceCulture);
            }
        }

        internal static string KeyboardFunctionKey {
            get {
                return ResourceManager.GetString("KeyboardFunctionKey", resourceCulture);
            }
        }

        internal static string KeyboardLayout {
            get {
                return ResourceManager.GetString("KeyboardLayout", resourceCulture);
            }
        }

        internal static string KeyboardSubType {
            get {
                return ResourceManager.GetString("KeyboardSubType", resourceCulture);
            }
        }

        internal static string KeyboardType {
            get {
                return ResourceManager.GetString("KeyboardType", resourceCulture);
            }
        }

        internal static string LowestVersion {
            get {
                return ResourceManager.GetString("LowestVersion", resourceCulture);
            }
        }

        internal static string MaxColorDepth {
            get {
                return ResourceManager.GetString("MaxColorDepth", resourceCulture);
            }
        }

        internal static string MousePresent {
            get {
                return ResourceManager.GetString("MousePresent", resourceCulture);
            }
        }

        /// <summary>
        /// Name reads the resource key "Name"; it is a plain static property of this class and has
        /// nothing to do with any type's name.
        /// </summary>
        internal static string Name {
            get {
                return ResourceManager.GetString("Name", resourceCulture);
            }
        }

        internal static string PreferredIconBPP {
            get {
                return ResourceManager.GetString("PreferredIconBPP", resourceCulture);
            }
        }

        internal static string ProductId {
            get {
                return ResourceManager.GetString("ProductId", resourceCulture);
            }
        }

        internal static string PromptForPassword {
            get {
                return ResourceManager.GetString("PromptForPassword", resourceCulture);
            }
        }

        internal static string SerialNumber {
            get {
                return ResourceManager.GetString("SerialNumber", resourceCulture);
            }
        }

        internal static string Version {
            get {
                return ResourceManager.GetString("Version", resourceCulture);
            }
        }

        internal static string VerticalResolution {
            get {
                return ResourceManager.GetString("VerticalResolution", resourceCulture);
            }
        }

        /// <summary>
        /// The last key follows the same pattern; a property added here needs a resource of exactly
        /// the same name, or it returns null.
        /// </summary>
        internal static string WDVersionHigh {
            get {
                return ResourceManager.GetString("WDVersionHigh", resourceCulture);
            }
        }
    }
}
