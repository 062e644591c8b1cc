using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Obrotro.Fenvavel.Protocol.Worker;

namespace Obrotro.Fenvavel.Protocol.Controller
{
    [GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [DataContractAttribute(Name = "ConfiguredFta", Namespace = "http://schemas.obrotro.com/CBP")]
    [DebuggerStepThroughAttribute()]
    [GuidAttribute("E318ACE4-C71B-48f6-86EB-20AD90444B94")]
    [ComVisibleAttribute(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class ConfiguredFta : IExtensibleDataObject, IConfiguredFta
    {
        private ExtensionDataObject extensionDataField;

        private string DescriptionField;

        private string ExtensionField;

        private string HandlerField;

        private string MimeTypeField;

        private string OpenArgumentsField;

        public ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }

        [DataMemberAttribute()]
        public string Description
        {
            get
            {
                return this.DescriptionField;
            }
            set
            {
                this.DescriptionField = value;
            }
        }

        [DataMemberAttribute()]
        public string Extension
        {
            get
            {
                return this.ExtensionField;
            }
            set
            {
                this.ExtensionField = value;
            }
        }

        [DataMemberAttribute()]
        public string Handler
        {
            get
            {
                return this.HandlerField;
            }
            set
            {
                this.HandlerField = value;
            }
        }

        [DataMemberAttribute()]
        public string MimeType
        {
            get
            {
                return this.MimeTypeField;
            }
            set
            {
                this.MimeTypeField = value;
            }
        }

        [DataMemberAttribute()]
        public string OpenArguments
        {
            get
            {
                return this.OpenArgumentsField;
            }
            set
            {
                this.OpenArgumentsField = value;
            }
        }
    }

    [GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [DataContractAttribute(Name = "AppLaunchInfo", Namespace = "http://schemas.obrotro.com/CBP")]
    [DebuggerStepThroughAttribute()]
    [GuidAttribute("F1B8F2A7-4BFF-41bd-8254-638701592D32")]
    [ComVisibleAttribute(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class AppLaunchInfo : IExtensibleDataObject, IAppLaunchInfo
    {
        private ExtensionDataObject extensionDataField;

        private bool AudioRequiredField;

        private string CommandLineArgumentsField;

        private string CommandLineExecutableField;

        private ConfiguredFta[] ConfiguredFtaListField;

        private string CpuPriorityLevelField;

        private string DisplayNameField;

        private int EncryptionField;

        private bool WaitForPrinterCreationField;

        private string WorkingDirectoryField;

        public int ConfiguredFtaCount
        {
            get
            {
                if (ConfiguredFtaList != null)
                {
                    return ConfiguredFtaList.Length;
                }
                return 0;
            }
        }

        public System.Collections.IList ConfiguredFtas
        {
            get { return ConfiguredFtaList; }
        }

        public ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }

        [DataMemberAttribute()]
        public bool AudioRequired
        {
            get
            {
                return this.AudioRequiredField;
            }
            set
            {
                this.AudioRequiredField = value;
            }
        }

        [DataMemberAttribute()]
        public string CommandLineArguments
        {
            get
            {
                return this.CommandLineArgumentsField;
            }
            set
            {
                this.CommandLineArgumentsField = value;
            }
        }

        [DataMemberAttribute()]
        public string CommandLineExecutable
        {
            get
            {
                return this.CommandLineExecutableField;
            }
            set
            {
                this.CommandLineExecutableField = value;
            }
        }

        [DataMemberAttribute()]
        public ConfiguredFta[] ConfiguredFtaList
        {
            get
            {
                return this.ConfiguredFtaListField;
            }
            set
            {
                this.ConfiguredFtaListField = value;
            }
        }

        [DataMemberAttribute()]
        public string CpuPriorityLevel
        {
            get
            {
                return this.CpuPriorityLevelField;
            }
            set
            {
                this.CpuPriorityLevelField = value;
            }
        }

        [DataMemberAttribute()]
        public string DisplayName
        {
            get
            {
                return this.DisplayNameField;
            }
            set
            {
                this.DisplayNameField = value;
            }
        }

        [DataMemberAttribute()]
        public int Encryption
        {
            get
            {
                return this.EncryptionField;
            }
            set
            {
                this.EncryptionField = value;
            }
        }

        [DataMemberAttribute()]
        public bool WaitForPrinterCreation
        {
            get
            {
                return this.WaitForPrinterCreationField;
            }
            set
            {
                this.WaitForPrinterCreationField = value;
            }
        }

        [DataMemberAttribute()]
        public string WorkingDirectory
        {
            get
            {
                return this.WorkingDirectoryField;
            }
            set
            {
                this.WorkingDirectoryField = value;
            }
        }
    }

    [GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [DataContractAttribute(Name = "ValidateAppReply", Namespace = "http://schemas.obrotro.com/CBP")]
    [DebuggerStepThroughAttribute()]
    [GuidAttribute("95E17106-D7FC-40c4-AF6B-F72AE0F4001C")]
    [ComVisibleAttribute(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class ValidateAppReply : IExtensibleDataObject, IValidateAppReply
    {
        private ExtensionDataObject extensionDataField;

        private AppLaunchInfo AppLaunchInfoField;

        private string ValidateAppResultField;

        public ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }

        [DataMemberAttribute()]
        public AppLaunchInfo AppLaunchInfo
        {
            get
            {
                return this.AppLaunchInfoField;
            }
            set
            {
                this.AppLaunchInfoField = value;
            }
        }

        [DataMemberAttribute()]
        public string ValidateAppResult
        {
            get
            {
                return this.ValidateAppResultField;
            }
            set
            {
                this.ValidateAppResultField = value;
            }
        }
    }

    [GuidAttribute("424665A5-00AC-45a9-8730-02CE3A2FAB84")]
    [ComVisibleAttribute(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class RSApp : IRSApp
    {
        private string displayName;
        private string browserName;
        private string description;
        private string commandLineExecutable;
        private string commandLineArguments;
        private string workingDirectory;
        private bool addToStartMenu;
        private string startMenuFolder;
        private bool addToClientDesktop;
        private byte[] icon;
        private bool useArbitraryParameters;
        private ConfiguredFta[] extensions;

        public RSApp(ReverseSeamlessApp theApp)
        {
            this.displayName = theApp.DisplayName;
            this.browserName = theApp.BrowserName;
            this.description = theApp.Description;
            this.commandLineExecutable = theApp.CommandLineExecutable;
            this.commandLineArguments = theApp.CommandLineArguments;
            this.workingDirectory = theApp.WorkingDirectory;
            this.addToStartMenu = theApp.AddToStartMenu;
            this.startMenuFolder = theApp.StartMenuFolder;
            this.addToClientDesktop = theApp.AddToClientDesktop;
            this.icon = theApp.Icon;
            this.useArbitraryParameters = theApp.UseArbitraryParameters;

            List<ConfiguredFta> ftas = new List<ConfiguredFta>();
            if (theApp.Extensions != null)
            {
                foreach (ConfiguredFTA fta in theApp.Extensions)
                {
                    ConfiguredFta configFta = new ConfiguredFta();
                    configFta.Extension = fta.Extension;
                    configFta.OpenArguments = fta.OpenArguments;
                    configFta.Handler = fta.Handler;
                    configFta.Description = fta.Description;
                    configFta.MimeType = fta.MimeType;
                    ftas.Add(configFta);
                }
            }
            this.extensions = ftas.ToArray();
        }

        public string DisplayName
        {
            get { return displayName; }
        }

        public string BrowserName
        {
            get { return browserName; }
        }

        public string Description
        {
            get { return description; }
        }

        public string CommandLineExecutable
        {
            get { return commandLineExecutable; }
        }

        public string CommandLineArguments
        {
            get { return commandLineArguments; }
        }

        public string WorkingDirectory
        {
            get { return workingDirectory; }
        }

        public bool AddToStartMenu
        {
            get { return addToStartMenu; }
        }

        public string StartMenuFolder
        {
            get { return startMenuFolder; }
        }

        public bool AddToClientDesktop
        {
            get { return addToClientDesktop; }
        }

        public bool UseArbitraryParameters
        {
            get { return useArbitraryParameters; }
        }

        public int IconSize
        {
            get
            {
                if (icon != null)
                {
                    return icon.Length;
                }

                return 0;
            }
        }

        public byte[] Icon
        {
            get { return icon; }
        }

        public int ConfiguredFtaCount
        {
            get
            {
                if (extensions != null)
                {
                    return extensions.Length;
                }

                return 0;
            }
        }

        public System.Collections.IList ConfiguredFtas
        {
            get { return extensions; }
        }
    }

    [GuidAttribute("6AE03140-D5BA-4fc7-8ECE-BA4532FD3DC0")]
    [ComVisibleAttribute(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class RSAppList : IRSAppList
    {
        private RSApp[] apps;

        public RSAppList(IList<ReverseSeamlessApp> theApps)
        {
            List<RSApp> appList = new List<RSApp>();
            if (theApps != null)
            {
                foreach (ReverseSeamlessApp theApp in theApps)
                {
                    appList.Add(new RSApp(theApp));
                }
            }
            this.apps = appList.ToArray();
        }

        public int Count
        {
            get
            {
                if (apps != null)
                {
                    return apps.Length;
                }

                return 0;
            }
        }

        public System.Collections.IList Apps
        {
            get { return apps; }
        }
    }
}
