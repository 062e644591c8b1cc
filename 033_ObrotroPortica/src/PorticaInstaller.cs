/*
 * Registers the PortICA COM server and its companion installers, and manages a local "Portica SDK
 * Users" group. The constructor builds two self-relative security descriptors, one for COM launch
 * and one for COM access, and hands their binary forms and the server identity to a ComInstaller.
 * Install runs the child installers first and then creates the group. Uninstall and Rollback each
 * remove the group, and each ignores failures from the base step so that the group removal is
 * still attempted. Group creation and removal go through the WinNT ADSI provider, and members are
 * added with NetLocalGroupAddMembers.
 */
using System;
using System.Reflection;
using System.IO;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.Collections;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using Microsoft.Win32;

using Obrotro.Utils.COMServer;
using Obrotro.Utils.Diagnostics;

// This module contains installer routines for ETW, Portica Service, Portica Control Framework, and COM+ Server.
namespace Obrotro.Portica
{
    /// <summary>
    /// The framework runs the child installers that InitializeComponent places in Installers, then
    /// the group work in PorticaInstallerAuthzGroup.
    /// </summary>
    [RunInstaller(true)]
    public class PorticaInstaller : Installer
    {
        // Group manager
        private PorticaInstallerAuthzGroup m_groupMgr;

        #region Component Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// InitializeComponent adds only porticaCDFModule and comInstaller to Installers;
        /// porticaService is read in the constructor for its ServiceName.
        /// </summary>
        private PorticaCDFModule porticaCDFModule;
        private PorticaService porticaService;
        private Obrotro.Utils.COMServer.ComInstaller comInstaller;


        /// <summary>
        /// InitializeComponent must run first, because it creates comInstaller and porticaService
        /// and sets null defaults that the rest of this constructor then overwrites.
        /// </summary>
        public PorticaInstaller()
        {
            InitializeComponent();

            const int COM_RIGHTS_EXECUTE = 1;
            const int COM_RIGHTS_EXECUTE_LOCAL = 2;
            const int COM_RIGHTS_ACTIVATE_LOCAL = 8;
            // Worked value: COM_RIGHTS_EXECUTE_LOCAL | COM_RIGHTS_EXECUTE |
            // COM_RIGHTS_ACTIVATE_LOCAL = 2 | 1 | 8 = 11.
            int launchRights = COM_RIGHTS_EXECUTE_LOCAL | COM_RIGHTS_EXECUTE | COM_RIGHTS_ACTIVATE_LOCAL;
            // Worked value: 2 | 1 = 3, so the access ACEs grant execute rights without local
            // activation.
            int accessRights = COM_RIGHTS_EXECUTE_LOCAL | COM_RIGHTS_EXECUTE;
            // Administrators
            SecurityIdentifier administratorsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            // Interactive Users
            SecurityIdentifier interactiveSid = new SecurityIdentifier(WellKnownSidType.InteractiveSid, null);
            // Services
            SecurityIdentifier serviceSid = new SecurityIdentifier(WellKnownSidType.ServiceSid, null);
            // LocalSystem
            SecurityIdentifier localSystemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

            // Principal Self
            SecurityIdentifier selfSid = new SecurityIdentifier(WellKnownSidType.SelfSid, null);

            // This launch DACL receives four allow ACEs, one each for Administrators, Interactive,
            // Service and LocalSystem, all with the same launch mask.
            DiscretionaryAcl dacl = new DiscretionaryAcl(false, false, 3);

            // The order of operations in the DACL definition is important!  The following makes the DACL look right in regedit/dcomcnfg/smithers
            dacl.AddAccess(AccessControlType.Allow, administratorsSid, launchRights, InheritanceFlags.None, PropagationFlags.None);
            dacl.AddAccess(AccessControlType.Allow, interactiveSid, launchRights, InheritanceFlags.None, PropagationFlags.None);
            dacl.AddAccess(AccessControlType.Allow, serviceSid, launchRights, InheritanceFlags.None, PropagationFlags.None);
            dacl.AddAccess(AccessControlType.Allow, localSystemSid, launchRights, InheritanceFlags.None, PropagationFlags.None);

            // For the access permission we only give execute rights to self and local system.
            // nobody else may access the key.
            DiscretionaryAcl localDacl = new DiscretionaryAcl(false, false, 3);
            // SelfSid is the principal-self placeholder SID; together with LocalSystem it forms
            // the only entries in the access DACL.
            localDacl.AddAccess(AccessControlType.Allow, selfSid, accessRights, InheritanceFlags.None, PropagationFlags.None);
            localDacl.AddAccess(AccessControlType.Allow, localSystemSid, accessRights, InheritanceFlags.None, PropagationFlags.None);

            // The owner and group are both BUILTIN\Administrators, the SID held in administratorsSid,
            // and no SACL is set.
            CommonSecurityDescriptor launchDescriptor = new CommonSecurityDescriptor(false,
                                                                                     false,
                                                                                     ControlFlags.SelfRelative |
                                                                                     ControlFlags.DiscretionaryAclPresent,
                                                                                     administratorsSid,
                                                                                     administratorsSid,
                                                                                     null,
                                                                                     dacl);
            // Local only
            CommonSecurityDescriptor accessDescriptor = new CommonSecurityDescriptor(false,
                                                                                     false,
                                                                                     ControlFlags.SelfRelative |
                                                                                     ControlFlags.DiscretionaryAclPresent,
                administratorsSid,
                administratorsSid,
                null,
                localDacl);

            // Dump Self-Relative data into blob
            byte[] securityBlob = new byte[launchDescriptor.BinaryLength];
            // GetBinaryForm fills the array starting at offset 0, so the array must be at least
            // BinaryLength bytes long, which is why it is sized from that property.
            launchDescriptor.GetBinaryForm(securityBlob, 0);

            // The access descriptor is serialized in the same way into its own blob, separate from
            // the launch blob.
            byte[] localBlob = new byte[accessDescriptor.BinaryLength];
            accessDescriptor.GetBinaryForm(localBlob, 0);

            // These assignments replace the Guid.Empty and null values that InitializeComponent
            // set on comInstaller, and they must be in place before Install runs it.
            comInstaller.AppId = PorticaService.AppId;
            comInstaller.AppPath = Assembly.GetExecutingAssembly().Location;
            comInstaller.ServiceName = porticaService.ServiceName;
            comInstaller.TypeLibName = "PicaRuntime.tlb";
            comInstaller.AppName = "Obrotro PortICA COM Server";

            //
            // COM+
            // 
            comInstaller.AuthnLevel = RPC_C_AUTHN_LEVEL.RPC_C_AUTHN_LEVEL_PKT_PRIVACY;
            // The COM installer receives the serialized descriptors, the launch blob for launch
            // permission and the local-only blob for access permission.
            comInstaller.LaunchPermission = securityBlob;
            comInstaller.AccessPermission = localBlob;

            // Create our constituent classes

            m_groupMgr = new PorticaInstallerAuthzGroup();
        }

        /// <summary>
        /// The child installers run before the group is created; an exception from CreateGroup
        /// fails the install, and the framework then calls Rollback.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            m_groupMgr.CreateGroup();
        }

        /// <summary>
        /// Any exception from base.Uninstall is swallowed so that group removal still runs; from
        /// the removal only PorticaInstallException is swallowed.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                base.Uninstall(savedState);
            }
            catch {}

            try
            {
                m_groupMgr.RemoveSdkGroup();
            }
            catch (PorticaInstallException)
            {
            }
        }

        /// <summary>
        /// Mirrors Uninstall: base rollback errors are ignored, and then the SDK group is removed
        /// if it exists.
        /// </summary>
        public override void Rollback(IDictionary savedState)
        {
            try
            {
                base.Rollback(savedState);
            }
            catch {}

            try
            {
                m_groupMgr.RemoveSdkGroup();
            }
            catch (PorticaInstallException)
            {
            }
        }

        /// <summary>
        /// Reads at most 65535 bytes from the embedded resource, so a longer resource comes back
        /// truncated and a shorter one comes back at its full length.
        /// </summary>
        private byte[] LoadManifestBinaryResource(string resourceName)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            Stream strm = asm.GetManifestResourceStream(resourceName);
            BinaryReader reader = null;
            byte[] res = null;

            try
            {
                reader = new BinaryReader(strm);
                // 64K limit on resources
                res = reader.ReadBytes(65535);
            }
            finally
            {
                reader.Close();
            }

            return res;
        }

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

        #region Component Designer generated code
        /// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.porticaCDFModule = new Obrotro.Portica.PorticaCDFModule();
            this.porticaService = new Obrotro.Portica.PorticaService();
            this.comInstaller = new Obrotro.Utils.COMServer.ComInstaller();
            // 
            // porticaService
            // 
            this.porticaService.ExitCode = 0;
            // 
            // comInstaller
            // 
            this.comInstaller.AppId = Guid.Empty;
            this.comInstaller.AppName = null;
            this.comInstaller.AccessPermission = null;
            this.comInstaller.AppPath = null;
            this.comInstaller.LaunchPermission = null;
            this.comInstaller.ServiceName = null;
            this.comInstaller.TypeLibName = null;
            // 
            // PorticaInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.porticaCDFModule,
            this.comInstaller});
        }

        #endregion
        #endregion

    }

    #region PorticaInstallerAuthzGroup

    /// <summary>
    /// Creates, fills and deletes the local SDK group on this machine, using ADSI for the group
    /// object and NetApi32 for membership.
    /// </summary>
    class PorticaInstallerAuthzGroup
    {
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
        private struct LOCALGROUP_MEMBERS_INFO_3
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public String lgrmi3_domainandname;
        }

        /// <summary>
        /// Level 3 means each entry is a LOCALGROUP_MEMBERS_INFO_3 that holds a "domain\name"
        /// string, and totalEntries gives the count passed through buf.
        /// </summary>
        [DllImport("NetApi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        private static extern int NetLocalGroupAddMembers (
          string serverName,
          string groupName,
          uint level,
          ref LOCALGROUP_MEMBERS_INFO_3 buf,
          uint totalEntries);

        readonly string SdkGroup;
        readonly string SdkGroupDescription;

        readonly string MachineFormatString;

        /// <summary>
        /// Appending this to the machine SID gives the SID of the built-in local Administrator
        /// account, whose relative id is 500.
        /// </summary>
        const string LocalAdminRidSuffix = "-500";

        const string GroupSchemaName = "group";
        const string UserSchemaName = "user";
        const string PutProperty = "Put";
        const string AddProperty = "Add";
        const string DescriptionProperty = "Description";

        const int NERR_Success = 0;
        const int NERR_GroupNotFound = 2220;

        const int ERROR_ACCESS_DENIED = 5;
        const int ERROR_NO_SUCH_MEMBER = 1387;
        const int ERROR_MEMBER_IN_ALIAS = 1378;
        const int ERROR_INVALID_MEMBER = 1388;

        readonly int UserNotFoundErrorCode = unchecked((int)0x800708AD);
        /// <summary>
        /// This is 2220 (NERR_GroupNotFound, 0x8AC) in HRESULT form, which is what ADSI Find
        /// reports when the group is absent; 0x8AD is the next code, used here for a missing user.
        /// </summary>
        readonly int GroupNotFoundErrorCode = unchecked((int)0x800708AC);

        public PorticaInstallerAuthzGroup()
        {
            MachineFormatString = String.Format("WinNT://{0},computer", Environment.MachineName);
            SdkGroup = "Portica SDK Users";
            SdkGroupDescription = Obrotro.Portica.Properties.Resources.Install_SdkGroupDescription;
        }

        /// <summary>
        /// Does nothing when the group already exists, so its members are not re-added on a repeat
        /// install. A COMException is wrapped in PorticaInstallException.
        /// </summary>
        public void CreateGroup()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                //
                // Portica Control Framework not requiring Legacy Users group
                //
                if (!GroupExists(SdkGroup))
                {
                    // Get a handle to the machine
                    DirectoryEntry entry = new DirectoryEntry(MachineFormatString);
                    // Create the new user group
                    DirectoryEntry newGroup = entry.Children.Add(SdkGroup, GroupSchemaName);
                    // The Description is set through the ADSI Put method before CommitChanges, so
                    // the group is created with its description in place.
                    newGroup.Invoke(PutProperty, new Object[] { DescriptionProperty, SdkGroupDescription });
                    // Commit the changes to create the group
                    newGroup.CommitChanges();

                    // Add local admin to group as local admins are not Power Users with LocalSystem Launch
                    string sid = Obrotro.Portica.UnmanagedUtils.Authorization.GetLocalMachineSid();
                    // If the machine SID cannot be read, the group has already been committed;
                    // this throw fails the install, and the Rollback path deletes the group.
                    if (sid != null)
                    {
                        // Example: a machine SID "S-1-5-21-X-Y-Z" gives "S-1-5-21-X-Y-Z-500".
                        string localAdminSid = sid + PorticaInstallerAuthzGroup.LocalAdminRidSuffix;
                        AddUserToGroup(localAdminSid, SdkGroup);
                    }
                    else
                    {
                        ft.Log("Can't get local machine SID");
                        throw new PorticaInstallException(Obrotro.Portica.Properties.Resources.Install_CreateGroupError);
                    }

                    //
                    // Add network service to group on OSes older than Vista
                    //
                    if (System.Environment.OSVersion.Version.Major < 6)
                    {
                        AddUserToGroup("S-1-5-20", SdkGroup);
                    }

                }
            }
            catch (COMException err)
            {
                ft.Log("COM exception while creating SDK Group");
                throw new PorticaInstallException(Obrotro.Portica.Properties.Resources.Install_CreateGroupError, err);
            }

            ft.Exit();
        }

        /// <summary>
        /// Turns the SID into account and domain names; if the lookup fails,
        /// PorticaInstallException is thrown and nothing is added.
        /// </summary>
        private void AddUserToGroup(string sid, string groupName)
        {
            string userAccountName, domainAccountName;
            userAccountName = domainAccountName = "";
            
            if (Obrotro.Portica.UnmanagedUtils.Authorization.GetAccountNameFromSid(sid, ref userAccountName, ref domainAccountName))
            {
                AddUserNameToGroup(groupName, userAccountName, domainAccountName);
            }
            else
            {
                throw new PorticaInstallException(Obrotro.Portica.Properties.Resources.Install_CreateGroupError);
            }
        }

        public static void AddUserNameToGroup(string groupName, string userAccountName, string domainAccountName)
        {
            int ret;
            const int Level = 3;
            LOCALGROUP_MEMBERS_INFO_3 grpMemInfo3;
            // With domain "D" and account "U" this produces "D\U", the form that level 3 expects.
            grpMemInfo3.lgrmi3_domainandname = domainAccountName + @"\" + userAccountName;
            // A null server name targets the local machine; exactly one entry is passed.
            ret = NetLocalGroupAddMembers(null, groupName, Level, ref grpMemInfo3, 1);
            switch (ret)
            {
                case NERR_Success:
                    // the user was added to the group
                    break;
                case ERROR_MEMBER_IN_ALIAS:
                    // it is ok since the sid already exists in group or
                    // we are trying to add internal object to sdk group
                    break;
                // Any other return code, including access denied or an unknown member, is turned
                // into the generic create-group error.
                default:
                    throw new PorticaInstallException(Obrotro.Portica.Properties.Resources.Install_CreateGroupError);
            }
        }

        /// <summary>
        /// Removes the group only if GroupExists finds it; a COMException from the lookup or the
        /// removal is wrapped in PorticaInstallException.
        /// </summary>
        public void RemoveSdkGroup()
        {
            try
            {
                DirectoryEntry entry = new DirectoryEntry(MachineFormatString);

                if (GroupExists(SdkGroup))
                {
                    DirectoryEntry group = entry.Children.Find(SdkGroup, GroupSchemaName);

                    entry.Children.Remove(group);
                }
            }
            catch (COMException ce)
            {
                throw new PorticaInstallException(Obrotro.Portica.Properties.Resources.Install_DeleteGroupError, ce);
            }
        }
        
        /// <summary>
        /// ADSI Find throws instead of returning null for a missing group, so the not-found HRESULT
        /// is mapped to false and any other COM error is rethrown.
        /// </summary>
        private bool GroupExists(string groupName)
        {
            DirectoryEntry group;
            bool res = false;

            try
            {
                DirectoryEntry machine = new DirectoryEntry(MachineFormatString);
                group = machine.Children.Find(groupName, GroupSchemaName);
                if (group != null)
                    res = true;
            }
            catch (COMException ce)
            {
                if (ce.ErrorCode != GroupNotFoundErrorCode)
                    throw;
            }

            return res;
        }

        /// <summary>
        /// Follows the same pattern as GroupExists but looks under the user schema: the
        /// user-not-found HRESULT gives false and other COM errors propagate.
        /// </summary>
        private bool UserExists(string userName)
        {
            DirectoryEntry user;
            bool res = false;

            try
            {
                DirectoryEntry machine = new DirectoryEntry(MachineFormatString);
                user = machine.Children.Find(userName, UserSchemaName); 
                if (user != null)
                    res = true;
            }
            catch (COMException ce)
            {
                if (ce.ErrorCode != UserNotFoundErrorCode)
                    throw;
            }

            return res;
        }

    }
    #endregion
}
