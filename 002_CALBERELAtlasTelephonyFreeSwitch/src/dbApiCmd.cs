namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib
{
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.calberel.de")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.calberel.de", IsNullable=false)]
    public class dbApiCmd {
        
        private Action actionField;
        
        private object[] itemsField;
        
        private dbApiCmdParam[] paramField;

        public dbApiCmd() {
            this.actionField = Action.unknown;
        }
        
        public Action action {
            get {
                return this.actionField;
            }
            set {
                this.actionField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("Conference", typeof(Conference))]
        [System.Xml.Serialization.XmlElementAttribute("FmcGw", typeof(FmcGw))]
        [System.Xml.Serialization.XmlElementAttribute("FmcForwarding", typeof(FmcForwarding))]
        [System.Xml.Serialization.XmlElementAttribute("DialParameter", typeof(DialParameter))]
        [System.Xml.Serialization.XmlElementAttribute("InternalNumberMap", typeof(InternalNumberMap))]
        public object[] Items {
            get {
                return this.itemsField;
            }
            set {
                this.itemsField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("param")]
        public dbApiCmdParam[] param {
            get {
                return this.paramField;
            }
            set {
                this.paramField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.calberel.de")]
    public class dbApiCmdParam {
        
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
