using System;
using System.Collections;
using Obrotro.Euem.Sems.Service.ComHosting;
using Obrotro.Euem.Sems.Service.InstallerResources;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;
using ServiceProcess = System.ServiceProcess;

namespace Obrotro.Euem.Sems.Service
{
    /// <summary>
    /// Installer/Uninstaller object for COM+ data collector
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class SemsInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// COM+ application identifier
        /// </summary>
        static readonly Guid ApplicationGuid = new Guid("86314F09-F4C6-43B7-8EBE-1E97B769CA7F");

        /// <summary>
        /// Constructs a new instance of the SemsInstaller object
        /// </summary>
        public SemsInstaller()
        {
            InitializeComponent();

            // Set the names of the service localized strings in here because we can't
            // set expressions in the designer for the service installer.
            serviceInstaller1.Description = InstallStrings.ServiceDescription;
            serviceInstaller1.DisplayName = InstallStrings.ServiceDisplayName;
            // The service control manager starts ctxsmcdrv before this service, and does not start
            // this service if ctxsmcdrv cannot be started.
            serviceInstaller1.ServicesDependedOn = new[] { "ctxsmcdrv" };
        }

        /// <summary>
        /// Appends an allow ACE after all existing entries, so entries keep the order of the calls.
        /// The Execute bit is always included along with the given right.
        /// </summary>
        static void AddToRawComAcl(RawAcl acl, ComRights rights, WellKnownSidType sid)
        {
            acl.InsertAce(
                acl.Count,
                new CommonAce(
                    AceFlags.None,
                    AceQualifier.AccessAllowed,
                    (int)ComRights.Execute | (int)rights,
                    new SecurityIdentifier(sid, null),
                    false, // this is not an object-specific ACE
                    null));
        }

        /// <summary>
        /// Every SID passed here gets QueryValues and SetValue. extraRights adds to that, and 0
        /// adds nothing.
        /// </summary>
        static void AddToRawRegistryAcl(RegistrySecurity acl, WellKnownSidType sid, RegistryRights extraRights)
        {
            acl.AddAccessRule(
                new RegistryAccessRule(
                    new SecurityIdentifier(sid, null),
                    RegistryRights.QueryValues | RegistryRights.SetValue | extraRights,
                    AccessControlType.Allow));
        }

        /// <summary>
        /// Install the COM+ data collector
        /// </summary>
        /// <param name="stateSaver">Used to store the install state in case the install is rolled back</param>
        public override void Install(IDictionary stateSaver)
        {
            // The capacity of 1 is only a starting size; the ACL grows as entries are inserted.
            // This list holds the execute (call) rights and includes SelfSid, which the launch
            // list below does not.
            RawAcl comAcl = new RawAcl(RawAcl.AclRevision, 1);
            AddToRawComAcl(comAcl, ComRights.ExecuteLocal, WellKnownSidType.BuiltinAdministratorsSid);
            AddToRawComAcl(comAcl, ComRights.ExecuteLocal, WellKnownSidType.NetworkServiceSid);
            AddToRawComAcl(comAcl, ComRights.ExecuteLocal, WellKnownSidType.LocalServiceSid);
            AddToRawComAcl(comAcl, ComRights.ExecuteLocal, WellKnownSidType.BuiltinRemoteDesktopUsersSid);
            AddToRawComAcl(comAcl, ComRights.ExecuteLocal, WellKnownSidType.LocalSystemSid);
            AddToRawComAcl(comAcl, ComRights.ExecuteLocal, WellKnownSidType.SelfSid);

            RawAcl comLaunchAcl = new RawAcl(RawAcl.AclRevision, 1);
            AddToRawComAcl(comLaunchAcl, ComRights.ActivateLocal, WellKnownSidType.BuiltinAdministratorsSid);
            AddToRawComAcl(comLaunchAcl, ComRights.ActivateLocal, WellKnownSidType.NetworkServiceSid);
            AddToRawComAcl(comLaunchAcl, ComRights.ActivateLocal, WellKnownSidType.LocalServiceSid);
            AddToRawComAcl(comLaunchAcl, ComRights.ActivateLocal, WellKnownSidType.BuiltinRemoteDesktopUsersSid);
            AddToRawComAcl(comLaunchAcl, ComRights.ActivateLocal, WellKnownSidType.LocalSystemSid);

            // The class GUID, ApplicationGuid and exe name must stay identical to the ones passed
            // to UnregisterClassFactory, or uninstall leaves this registration behind.
            ComClassFactory.RegisterClassFactory(
                typeof(ComLibrary.SemsService).GUID,
                ApplicationGuid,
                "Obrotro EUEM",
                "SemsService.exe",
                comAcl,
                comLaunchAcl);

            // stateSaver is handed on so UnregisterTypeLibrary can find what was registered when
            // it runs during uninstall or rollback.
            ComClassFactory.RegisterTypeLibrary("SemsComLibrary.tlb", stateSaver);

            // CreateSubKey opens the key if it already exists. The SetValue calls then overwrite,
            // so a reinstall resets these settings to the defaults below.
            RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\Obrotro\\EUEM");
            key.SetValue("IcaRoundTripCheckPeriod", 15, RegistryValueKind.DWord);
            // Stored as DWORD, -1 is written as 0xFFFFFFFF.
            key.SetValue("UnresponsiveApplicationCheckPeriod", -1, RegistryValueKind.DWord);
            key.SetValue("IcaRoundTripCheckWhenIdle", 0, RegistryValueKind.DWord);
            key.SetValue("ApplicationLaunchTimeout", 600, RegistryValueKind.DWord);
            key.SetValue("SemsProcessingQueueLengthLimit", 1000, RegistryValueKind.DWord);

            // The service account is LocalService (see InitializeComponent), which this ACL lets
            // query and set values under LoggedEvents. Remote Desktop Users and NetworkService get
            // the same rights, and only System and Administrators get full control.
            RegistrySecurity logKeyAcl = new RegistrySecurity();
            AddToRawRegistryAcl(logKeyAcl, WellKnownSidType.BuiltinRemoteDesktopUsersSid, 0);
            AddToRawRegistryAcl(logKeyAcl, WellKnownSidType.NetworkServiceSid, 0);
            AddToRawRegistryAcl(logKeyAcl, WellKnownSidType.LocalServiceSid, 0);
            AddToRawRegistryAcl(logKeyAcl, WellKnownSidType.LocalSystemSid, RegistryRights.FullControl);
            AddToRawRegistryAcl(logKeyAcl, WellKnownSidType.BuiltinAdministratorsSid, RegistryRights.FullControl);

            // Windows applies the given security only when the key is created. An existing
            // LoggedEvents key keeps its current ACL.
            RegistryKey logKey = key.CreateSubKey("LoggedEvents", RegistryKeyPermissionCheck.Default, logKeyAcl);
            logKey.Close();

            key.Close();

            // The child installers register the service itself only after the COM and registry
            // steps above have completed without throwing.
            base.Install(stateSaver);
        }

        /// <summary>
        /// Perform common install roll back actions
        /// </summary>
        /// <param name="savedState">The state saved by Install</param>
        void UndoInstallActions(IDictionary savedState)
        {
            // Shared by uninstall and rollback, so it may run after only part of Install has
            // completed.
            ComClassFactory.UnregisterClassFactory(
                typeof(ComLibrary.SemsService).GUID,
                ApplicationGuid,
                "SemsService.exe");

            ComClassFactory.UnregisterTypeLibrary(savedState);

            // Removes the whole tree, including LoggedEvents and any settings changed after
            // install.
            Registry.LocalMachine.DeleteSubKeyTree("Software\\Obrotro\\EUEM", false);
        }

        /// <summary>
        /// Called when there is a need to uninstall the application
        /// </summary>
        /// <param name="savedState">The state saved by Install</param>
        public override void Uninstall(IDictionary savedState)
        {
            // Do this regardless of whether the uninstall succeeds. This avoids situations where the
            // uninstall fails leaving the SEMS service library present with no SEMS server present.
            UndoInstallActions(savedState);

            // The service registration is removed after the COM and registry cleanup above.
            base.Uninstall(savedState);
        }

        /// <summary>
        /// Called when there is a need to rollback the COM wrapper object installation
        /// </summary>
        /// <param name="savedState">The state saved by Install</param>
        public override void Rollback(IDictionary savedState)
        {
            UndoInstallActions(savedState);

            base.Rollback(savedState);
        }

        /// <summary>
        /// Cleanup the resources we have created explicitly
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    if (components != null)
                    {
                        components.Dispose();
                    }
                    // components is always null here, so the two child installers are not held in
                    // a container and must be disposed one by one.
                    serviceInstaller1.Dispose();
                    serviceProcessInstaller1.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        #region Component Designer generated code
        
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

        private ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceProcess.ServiceInstaller serviceInstaller1;

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = null;

            this.serviceProcessInstaller1 = new ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceProcess.ServiceInstaller();

            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = ServiceProcess.ServiceAccount.LocalService;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.ServiceName = "Obrotro EUEM";
            this.serviceInstaller1.StartType = ServiceProcess.ServiceStartMode.Automatic;

            // 
            // SemsInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
                                                                                       this.serviceProcessInstaller1,
                                                                                       this.serviceInstaller1});
        }

        #endregion
    }
}
