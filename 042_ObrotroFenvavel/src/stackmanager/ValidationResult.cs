using System.Xml;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace obrotro.fenvavel.stackmanager
{
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name = "ValidationResult", Namespace = "http://Obrotro.Fenvavel.StackManager")]
	public class ValidationResult : object, System.Runtime.Serialization.IExtensibleDataObject
	{

		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        private ProtocolCredentials CredentialsField;

		private System.Xml.XmlElement SettingsField;

		private string ValidateResultField;

		public System.Runtime.Serialization.ExtensionDataObject ExtensionData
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

		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public ProtocolCredentials Credentials
		{
			get
			{
				return this.CredentialsField;
			}
			set
			{
				this.CredentialsField = value;
			}
		}

		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public System.Xml.XmlElement Settings
		{
			get
			{
				return this.SettingsField;
			}
			set
			{
				this.SettingsField = value;
			}
		}

		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string ValidateResult
		{
			get
			{
				return this.ValidateResultField;
			}
			set
			{
				this.ValidateResultField = value;
			}
		}
	}
}
