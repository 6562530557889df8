namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib
{
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.calberel.de")]
    public class DialParameter {
        
        private string countryCodeField;
        
        private string areaCodeField;
        
        private string homeNumberField;
        
        private string internationalDialPrefixField;
        
        private string longDistanceDialPrefixField;
        
        private uint internalLengthField;
        
        private string extended_1Field;
        
        private string extended_2Field;
        
        private string gwNameField;
        
        public string countryCode {
            get {
                return this.countryCodeField;
            }
            set {
                this.countryCodeField = value;
            }
        }
        
        public string areaCode {
            get {
                return this.areaCodeField;
            }
            set {
                this.areaCodeField = value;
            }
        }
        
        public string homeNumber {
            get {
                return this.homeNumberField;
            }
            set {
                this.homeNumberField = value;
            }
        }
        
        public string internationalDialPrefix {
            get {
                return this.internationalDialPrefixField;
            }
            set {
                this.internationalDialPrefixField = value;
            }
        }
        
        public string longDistanceDialPrefix {
            get {
                return this.longDistanceDialPrefixField;
            }
            set {
                this.longDistanceDialPrefixField = value;
            }
        }
        
        public uint internalLength {
            get {
                return this.internalLengthField;
            }
            set {
                this.internalLengthField = value;
            }
        }
        
        public string extended_1 {
            get {
                return this.extended_1Field;
            }
            set {
                this.extended_1Field = value;
            }
        }
        
        public string extended_2 {
            get {
                return this.extended_2Field;
            }
            set {
                this.extended_2Field = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string gwName {
            get {
                return this.gwNameField;
            }
            set {
                this.gwNameField = value;
            }
        }
    }
}
