namespace FileExplorer.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// Strongly typed access to Resources.resx (embedded as FileExplorer.Properties.Resources.resources).
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("FileExplorer.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        /// <summary>
        /// Looks up a localized string similar to Computer.
        /// </summary>
        internal static string My_Computer_String
        {
            get { return ResourceManager.GetString("My_Computer_String", Culture); }
        }
    }
}
