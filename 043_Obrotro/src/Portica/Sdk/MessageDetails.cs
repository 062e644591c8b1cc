namespace Obrotro.Portica.Sdk {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute()]
    public class MessageDetails : object, System.Runtime.Serialization.IExtensibleDataObject {
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private Obrotro.Portica.Sdk.MessageDetails.IconType IconField;
        
        private string MessageTextField;
        
        private string MessageTitleField;
        
        private uint TimeoutField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Obrotro.Portica.Sdk.MessageDetails.IconType Icon {
            get {
                return this.IconField;
            }
            set {
                this.IconField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string MessageText {
            get {
                return this.MessageTextField;
            }
            set {
                this.MessageTextField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string MessageTitle {
            get {
                return this.MessageTitleField;
            }
            set {
                this.MessageTitleField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public uint Timeout {
            get {
                return this.TimeoutField;
            }
            set {
                this.TimeoutField = value;
            }
        }
        
        [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
        [System.Runtime.Serialization.DataContractAttribute(Name="MessageDetails.IconType")]
        public enum IconType : int {
            
            [System.Runtime.Serialization.EnumMemberAttribute()]
            Error = 1,
            
            [System.Runtime.Serialization.EnumMemberAttribute()]
            Warning = 2,
            
            [System.Runtime.Serialization.EnumMemberAttribute()]
            Information = 3,
            
            [System.Runtime.Serialization.EnumMemberAttribute()]
            Question = 4,
        }
    }
}
