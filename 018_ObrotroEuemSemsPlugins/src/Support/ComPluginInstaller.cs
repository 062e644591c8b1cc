/*
 * Installer run during setup. Install creates the plugin's key under the local machine's SOFTWARE
 * hive, records the assembly path, registers the COM class to use the class factory under the
 * service application GUID, and registers the type library, recording state in stateSaver.
 * Uninstall and Rollback share one undo routine, which reverses the COM registration and deletes
 * the plugin key before the base class runs its own step.
 */
using System.Collections;
using System.ComponentModel;
using Obrotro.Euem.Sems.Service.ComHosting;
using Microsoft.Win32;
using System;
using System.Reflection;
using Obrotro.Euem.Sems.SemsComPluginTypes;

namespace Obrotro.Euem.Sems.Plugins.Support
{
    [RunInstaller(true)]
    public class ComPluginInstaller : System.Configuration.Install.Installer
    {
        private IContainer components;

        public ComPluginInstaller()
        {
            InitializeComponent();
        }

        private static readonly Guid SemsServiceApplicationGuid = new Guid("86314F09-F4C6-43B7-8EBE-1E97B769CA7F");


        /// <summary>
        /// Opens the subkey for writing or creates it, and throws if neither works. It always
        /// closes the parent key, so Install can chain calls one level at a time without leaving
        /// the upper keys open; the caller owns the key that is returned.
        /// </summary>
        private static RegistryKey OpenOrCreateKey(RegistryKey parentKey, string name)
        {
            RegistryKey newKey = parentKey.OpenSubKey(name, true);
            if (newKey == null)
            {
                newKey = parentKey.CreateSubKey(name);
                if (newKey == null)
                {
                    throw new InvalidOperationException(string.Format("Failed to create subkey '{0}\\{1}'", parentKey.Name, name));
                }
            }
            parentKey.Close();
            return newKey;
        }

        public override void Install(IDictionary stateSaver)
        {
            RegistryKey pluginsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE", true);
            pluginsKey = OpenOrCreateKey(pluginsKey, "Obrotro");
            pluginsKey = OpenOrCreateKey(pluginsKey, "Euem");
            pluginsKey = OpenOrCreateKey(pluginsKey, "Plugins");
            pluginsKey = OpenOrCreateKey(pluginsKey, "ComPlugin");

            // Record the path to the plugin's assembly
            Assembly assembly = Assembly.GetExecutingAssembly();
            string assemblyPath = assembly.Location;
            pluginsKey.SetValue("AssemblyFile", assemblyPath);

            // Set the required COM mechanisms
            ComClassFactory.RegisterToUseClassFactory(typeof(SemsComPluginComClass).GUID, SemsServiceApplicationGuid);
            // The state recorded here is passed back as savedState to UnregisterTypeLibrary during
            // uninstall or rollback.
            ComClassFactory.RegisterTypeLibrary("SemsComPluginTypes.tlb", stateSaver);

            base.Install(stateSaver);
        }

        /// <summary>
        /// Undoes the COM registration first, then deletes the ComPlugin key with its whole
        /// subtree; if the Plugins key is missing, the delete is skipped.
        /// </summary>
        private void UndoInstallActions(IDictionary savedState)
        {
            ComClassFactory.UnregisterUseOfClassFactory(typeof(SemsComPluginComClass).GUID);
            ComClassFactory.UnregisterTypeLibrary(savedState);

            // Remove the plugin's registry entries
            RegistryKey pluginsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\Euem\\Plugins", true);
            if (pluginsKey != null)
            {
                pluginsKey.DeleteSubKeyTree("ComPlugin");
            }
        }
        public override void Uninstall(IDictionary savedState)
        {
            UndoInstallActions(savedState);

            base.Uninstall(savedState);
        }

        public override void Rollback(IDictionary savedState)
        {
            UndoInstallActions(savedState);

            base.Rollback(savedState);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
