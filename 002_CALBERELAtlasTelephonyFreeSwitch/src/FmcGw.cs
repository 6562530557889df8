namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib
{
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.calberel.de")]
    public class FmcGw {
        
        private string nameField;
        
        private string outPrefixField;
        
        private string inPrefixField;
        
        private bool useRedirectingIdField;
        
        private string diversionPatternField;
        
        private string globalExtensionField;
        
        private Result resultField;
        
        private string messageField;
        
        private bool changedField;
        
        private FmcGwParam[] paramField;
        
        private FmcGwFmcUser fmcUserField;

        public FmcGw() {
            this.outPrefixField = "";
            this.inPrefixField = "";
            this.useRedirectingIdField = false;
            this.diversionPatternField = "";
            this.globalExtensionField = "";
            this.resultField = Result.notSet;
            this.changedField = false;
        }
        
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        public string outPrefix {
            get {
                return this.outPrefixField;
            }
            set {
                this.outPrefixField = value;
            }
        }
        
        public string inPrefix {
            get {
                return this.inPrefixField;
            }
            set {
                this.inPrefixField = value;
            }
        }
        
        public bool useRedirectingId {
            get {
                return this.useRedirectingIdField;
            }
            set {
                this.useRedirectingIdField = value;
            }
        }
        
        public string diversionPattern {
            get {
                return this.diversionPatternField;
            }
            set {
                this.diversionPatternField = value;
            }
        }
        
        public string globalExtension {
            get {
                return this.globalExtensionField;
            }
            set {
                this.globalExtensionField = value;
            }
        }
        
        public Result result {
            get {
                return this.resultField;
            }
            set {
                this.resultField = value;
            }
        }
        
        public string message {
            get {
                return this.messageField;
            }
            set {
                this.messageField = value;
            }
        }
        
        public bool changed {
            get {
                return this.changedField;
            }
            set {
                this.changedField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("param")]
        public FmcGwParam[] param {
            get {
                return this.paramField;
            }
            set {
                this.paramField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public FmcGwFmcUser FmcUser {
            get {
                return this.fmcUserField;
            }
            set {
                this.fmcUserField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.calberel.de")]
    public class FmcGwFmcUser {
        
        private bool isActiveField;
        
        private bool isSoftphoneEnabledField;
        
        private bool isVideoSupportedField;
        
        private bool isFollowMeEnabledField;
        
        private string extensionField;
        
        private string redirectingIdField;
        
        private string fmcNumberField;
        
        private string fromNumberField;
        
        private string fromNameField;
        
        private string agentNameField;
        
        private FollowMe followMeField;
        
        private string tagField;
        
        private bool changedField;
        
        private FmcForwarding[] fmcForwardingsField;
        
        private FmcGwFmcUserParam[] paramField;
        
        private string lineNumberField;

        public FmcGwFmcUser() {
            this.isActiveField = false;
            this.isSoftphoneEnabledField = false;
            this.isVideoSupportedField = false;
            this.isFollowMeEnabledField = false;
            this.fromNameField = "";
            this.agentNameField = "";
            this.followMeField = FollowMe.ignored;
            this.tagField = "";
            this.changedField = false;
        }
        
        public bool isActive {
            get {
                return this.isActiveField;
            }
            set {
                this.isActiveField = value;
            }
        }
        
        public bool isSoftphoneEnabled {
            get {
                return this.isSoftphoneEnabledField;
            }
            set {
                this.isSoftphoneEnabledField = value;
            }
        }
        
        public bool isVideoSupported {
            get {
                return this.isVideoSupportedField;
            }
            set {
                this.isVideoSupportedField = value;
            }
        }
        
        public bool isFollowMeEnabled {
            get {
                return this.isFollowMeEnabledField;
            }
            set {
                this.isFollowMeEnabledField = value;
            }
        }
        
        public string extension {
            get {
                return this.extensionField;
            }
            set {
                this.extensionField = value;
            }
        }
        
        public string redirectingId {
            get {
                return this.redirectingIdField;
            }
            set {
                this.redirectingIdField = value;
            }
        }
        
        public string fmcNumber {
            get {
                return this.fmcNumberField;
            }
            set {
                this.fmcNumberField = value;
            }
        }
        
        public string fromNumber {
            get {
                return this.fromNumberField;
            }
            set {
                this.fromNumberField = value;
            }
        }
        
        public string fromName {
            get {
                return this.fromNameField;
            }
            set {
                this.fromNameField = value;
            }
        }
        
        public string agentName {
            get {
                return this.agentNameField;
            }
            set {
                this.agentNameField = value;
            }
        }
        
        public FollowMe followMe {
            get {
                return this.followMeField;
            }
            set {
                this.followMeField = value;
            }
        }
        
        public string tag {
            get {
                return this.tagField;
            }
            set {
                this.tagField = value;
            }
        }
        
        public bool changed {
            get {
                return this.changedField;
            }
            set {
                this.changedField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("fmcForwardings")]
        public FmcForwarding[] fmcForwardings {
            get {
                return this.fmcForwardingsField;
            }
            set {
                this.fmcForwardingsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("param")]
        public FmcGwFmcUserParam[] param {
            get {
                return this.paramField;
            }
            set {
                this.paramField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string lineNumber {
            get {
                return this.lineNumberField;
            }
            set {
                this.lineNumberField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.calberel.de")]
    public class FmcGwParam {
        
        private string nameField;
        
        private string valueField;
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.calberel.de")]
    public class FmcGwFmcUserParam {
        
        private string nameField;
        
        private string valueField;
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
}
