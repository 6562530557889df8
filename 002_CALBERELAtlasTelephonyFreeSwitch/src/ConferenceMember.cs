namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib
{
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.calberel.de")]
    public class ConferenceMember {
        
        private string uuidField;
        
        private string guidField;
        
        private string idField;
        
        private bool idIsXPhoneUserField;
        
        private bool isInternalUserField;
        
        private string dialinIdField;
        
        private string toHeaderField;
        
        private string alternativeDialInDataField;
        
        private string conferenceCallingNumberExtField;
        
        private Role typeField;
        
        private long timeStampField;
        
        private Result resultField;
        
        private string messageField;
        
        private ConferenceMemberProperty propertyField;
        
        private int capabilitiesField;
        
        private string xmppAddressField;
        
        private string displayNameField;
        
        private string dnReferenceField;
        
        private ConfMemberExtendedFlags extendedFlagsField;
        
        private System.Nullable<ConferenceDialInType> dialInTypeField;
        
        private string extendedField;
        
        private ConferenceMemberParam[] paramField;
        
        private string[] fromHeadersField;
        
        private string[] emailAddressesField;
        
        private string[] dependCallGuidsField;
        
        private string nameField;

        public ConferenceMember() {
            this.typeField = Role.unknown;
            this.resultField = Result.notSet;
            this.extendedFlagsField = ConfMemberExtendedFlags.EMPTY;
        }
        
        public string uuid {
            get {
                return this.uuidField;
            }
            set {
                this.uuidField = value;
            }
        }
        
        public string guid {
            get {
                return this.guidField;
            }
            set {
                this.guidField = value;
            }
        }
        
        public string id {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }
        
        public bool idIsXPhoneUser {
            get {
                return this.idIsXPhoneUserField;
            }
            set {
                this.idIsXPhoneUserField = value;
            }
        }
        
        public bool isInternalUser {
            get {
                return this.isInternalUserField;
            }
            set {
                this.isInternalUserField = value;
            }
        }
        
        public string dialinId {
            get {
                return this.dialinIdField;
            }
            set {
                this.dialinIdField = value;
            }
        }
        
        public string toHeader {
            get {
                return this.toHeaderField;
            }
            set {
                this.toHeaderField = value;
            }
        }
        
        public string alternativeDialInData {
            get {
                return this.alternativeDialInDataField;
            }
            set {
                this.alternativeDialInDataField = value;
            }
        }
        
        public string conferenceCallingNumberExt {
            get {
                return this.conferenceCallingNumberExtField;
            }
            set {
                this.conferenceCallingNumberExtField = value;
            }
        }
        
        public Role type {
            get {
                return this.typeField;
            }
            set {
                this.typeField = value;
            }
        }
        
        public long timeStamp {
            get {
                return this.timeStampField;
            }
            set {
                this.timeStampField = value;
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
        
        public ConferenceMemberProperty property {
            get {
                return this.propertyField;
            }
            set {
                this.propertyField = value;
            }
        }
        
        public int capabilities {
            get {
                return this.capabilitiesField;
            }
            set {
                this.capabilitiesField = value;
            }
        }
        
        public string xmppAddress {
            get {
                return this.xmppAddressField;
            }
            set {
                this.xmppAddressField = value;
            }
        }
        
        public string displayName {
            get {
                return this.displayNameField;
            }
            set {
                this.displayNameField = value;
            }
        }
        
        public string dnReference {
            get {
                return this.dnReferenceField;
            }
            set {
                this.dnReferenceField = value;
            }
        }
        
        public ConfMemberExtendedFlags extendedFlags {
            get {
                return this.extendedFlagsField;
            }
            set {
                this.extendedFlagsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<ConferenceDialInType> dialInType {
            get {
                return this.dialInTypeField;
            }
            set {
                this.dialInTypeField = value;
            }
        }
        
        public string extended {
            get {
                return this.extendedField;
            }
            set {
                this.extendedField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("param")]
        public ConferenceMemberParam[] param {
            get {
                return this.paramField;
            }
            set {
                this.paramField = value;
            }
        }
        
        [System.Xml.Serialization.XmlArrayItemAttribute("value", IsNullable=false)]
        public string[] fromHeaders {
            get {
                return this.fromHeadersField;
            }
            set {
                this.fromHeadersField = value;
            }
        }
        
        [System.Xml.Serialization.XmlArrayItemAttribute("value", IsNullable=false)]
        public string[] emailAddresses {
            get {
                return this.emailAddressesField;
            }
            set {
                this.emailAddressesField = value;
            }
        }
        
        [System.Xml.Serialization.XmlArrayItemAttribute("value", IsNullable=false)]
        public string[] dependCallGuids {
            get {
                return this.dependCallGuidsField;
            }
            set {
                this.dependCallGuidsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.calberel.de")]
    public class ConferenceMemberParam {
        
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
        
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
}
