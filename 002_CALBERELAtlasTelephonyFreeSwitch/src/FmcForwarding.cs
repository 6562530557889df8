namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib
{
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.calberel.de")]
    public class FmcForwarding {
        
        private string gwNameField;
        
        private ForwardingType typeField;
        
        private ForwardState stateField;
        
        private string numberIntField;
        
        private string numberExtField;
        
        private int timeField;
        
        private Result resultField;
        
        private string messageField;
        
        private bool changedField;
        
        private FmcForwardingParam[] paramField;
        
        private string lineNameField;

        public FmcForwarding() {
            this.typeField = ForwardingType.unknown;
            this.stateField = ForwardState.off;
            this.numberIntField = "";
            this.numberExtField = "";
            this.timeField = 0;
            this.resultField = Result.notSet;
            this.changedField = false;
        }
        
        public string gwName {
            get {
                return this.gwNameField;
            }
            set {
                this.gwNameField = value;
            }
        }
        
        public ForwardingType type {
            get {
                return this.typeField;
            }
            set {
                this.typeField = value;
            }
        }
        
        public ForwardState state {
            get {
                return this.stateField;
            }
            set {
                this.stateField = value;
            }
        }
        
        public string numberInt {
            get {
                return this.numberIntField;
            }
            set {
                this.numberIntField = value;
            }
        }
        
        public string numberExt {
            get {
                return this.numberExtField;
            }
            set {
                this.numberExtField = value;
            }
        }
        
        public int time {
            get {
                return this.timeField;
            }
            set {
                this.timeField = value;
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
        public FmcForwardingParam[] param {
            get {
                return this.paramField;
            }
            set {
                this.paramField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string lineName {
            get {
                return this.lineNameField;
            }
            set {
                this.lineNameField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.calberel.de")]
    public class FmcForwardingParam {
        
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
