namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib
{
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.calberel.de")]
    public class Conference {
        private string uuidField;
        
        private string guidField;
        
        private bool isActiveField;
        
        private long timeStampField;
        
        private long startTimeField;
        
        private long endTimeField;
        
        private Result resultField;
        
        private string messageField;
        
        private ConferenceFlags flagsField;
        
        private RecordingActionType recordingTypeField;
        
        private string recordingPathField;
        
        private Locked lockedField;
        
        private Language languageField;
        
        private string subjectField;
        
        private string groupNameField;
        
        private string profileNameField;
        
        private string moderatorPasswordField;
        
        private string memberPasswordField;
        
        private int capabilitiesField;
        
        private string cnoServiceIdField;
        
        private string extendedField;
        
        private ActionExtension actionExtensionField;
        
        private ActionExtensionFlags actionExtensionFlagsField;
        
        private System.Nullable<ConferenceMuteOnJoinFlags> muteOnJoinFlagsField;
        
        private ConferenceParam[] paramField;
        
        private ConferenceMember[] membersField;
        
        private string nameField;

        public Conference() {
            this.isActiveField = false;
            this.resultField = Result.notSet;
            this.flagsField = ConferenceFlags.EMPTY;
            this.recordingTypeField = RecordingActionType.None;
            this.lockedField = Locked.None;
            this.languageField = Language.UNKNOWN;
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
        
        public bool isActive {
            get {
                return this.isActiveField;
            }
            set {
                this.isActiveField = value;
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
        
        public long startTime {
            get {
                return this.startTimeField;
            }
            set {
                this.startTimeField = value;
            }
        }
        
        public long endTime {
            get {
                return this.endTimeField;
            }
            set {
                this.endTimeField = value;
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
        
        public ConferenceFlags flags {
            get {
                return this.flagsField;
            }
            set {
                this.flagsField = value;
            }
        }
        
        public RecordingActionType recordingType {
            get {
                return this.recordingTypeField;
            }
            set {
                this.recordingTypeField = value;
            }
        }
        
        public string recordingPath {
            get {
                return this.recordingPathField;
            }
            set {
                this.recordingPathField = value;
            }
        }
        
        public Locked locked {
            get {
                return this.lockedField;
            }
            set {
                this.lockedField = value;
            }
        }
        
        public Language language {
            get {
                return this.languageField;
            }
            set {
                this.languageField = value;
            }
        }
        
        public string subject {
            get {
                return this.subjectField;
            }
            set {
                this.subjectField = value;
            }
        }
        
        public string groupName {
            get {
                return this.groupNameField;
            }
            set {
                this.groupNameField = value;
            }
        }
        
        public string profileName {
            get {
                return this.profileNameField;
            }
            set {
                this.profileNameField = value;
            }
        }
        
        public string moderatorPassword {
            get {
                return this.moderatorPasswordField;
            }
            set {
                this.moderatorPasswordField = value;
            }
        }
        
        public string memberPassword {
            get {
                return this.memberPasswordField;
            }
            set {
                this.memberPasswordField = value;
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
        
        public string cnoServiceId {
            get {
                return this.cnoServiceIdField;
            }
            set {
                this.cnoServiceIdField = value;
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
        
        public ActionExtension actionExtension {
            get {
                return this.actionExtensionField;
            }
            set {
                this.actionExtensionField = value;
            }
        }
        
        public ActionExtensionFlags actionExtensionFlags {
            get {
                return this.actionExtensionFlagsField;
            }
            set {
                this.actionExtensionFlagsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public System.Nullable<ConferenceMuteOnJoinFlags> muteOnJoinFlags {
            get {
                return this.muteOnJoinFlagsField;
            }
            set {
                this.muteOnJoinFlagsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("param")]
        public ConferenceParam[] param {
            get {
                return this.paramField;
            }
            set {
                this.paramField = value;
            }
        }
        
        [System.Xml.Serialization.XmlArrayItemAttribute("member", IsNullable=false)]
        public ConferenceMember[] members {
            get {
                return this.membersField;
            }
            set {
                this.membersField = value;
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
    public class ConferenceParam {
    }
}
