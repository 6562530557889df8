namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib
{
    using System.Xml.Serialization;
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.calberel.de")]
    public class ConferenceMemberProperty {
        
        private ConfMemberFlags flagsField;
        
        private VolumeTypeChange volumeTypeField;
        
        private int energyField;
        
        private int currentEnergyField;
        
        private int volumeField;

        public ConferenceMemberProperty() {
            this.flagsField = ConfMemberFlags.EMPTY;
            this.volumeTypeField = VolumeTypeChange.None;
            this.energyField = -1;
            this.currentEnergyField = -1;
            this.volumeField = -1;
        }
        
        public ConfMemberFlags flags {
            get {
                return this.flagsField;
            }
            set {
                this.flagsField = value;
            }
        }
        
        public VolumeTypeChange volumeType {
            get {
                return this.volumeTypeField;
            }
            set {
                this.volumeTypeField = value;
            }
        }
        
        public int energy {
            get {
                return this.energyField;
            }
            set {
                this.energyField = value;
            }
        }
        
        public int currentEnergy {
            get {
                return this.currentEnergyField;
            }
            set {
                this.currentEnergyField = value;
            }
        }
        
        public int volume {
            get {
                return this.volumeField;
            }
            set {
                this.volumeField = value;
            }
        }
    }
}
