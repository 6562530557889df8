namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib
{
    using System.CodeDom.Compiler;
    using System.ComponentModel;

    using System.Diagnostics;

    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class dialplanContextExtensionCondition
    {

        private dialplanContextExtensionConditionAction[] actionField;

        private dialplanContextExtensionConditionAntiaction[] antiactionField;

        private dialplanContextExtensionConditionRegex[] regexField;

        private dialplanContextExtensionConditionCondition[] conditionField;

        private string[] textField;

        private string fieldField;

        private string expressionField;

        private string wdayField;

        private string timeofdayField;

        private string breakField;

        private string requirenestedField;

        private string regex1Field;

        [System.Xml.Serialization.XmlElementAttribute("action")]
        public dialplanContextExtensionConditionAction[] action
        {
            get
            {
                return this.actionField;
            }
            set
            {
                this.actionField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("anti-action")]
        public dialplanContextExtensionConditionAntiaction[] antiaction
        {
            get
            {
                return this.antiactionField;
            }
            set
            {
                this.antiactionField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("regex")]
        public dialplanContextExtensionConditionRegex[] regex
        {
            get
            {
                return this.regexField;
            }
            set
            {
                this.regexField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("condition")]
        public dialplanContextExtensionConditionCondition[] condition
        {
            get
            {
                return this.conditionField;
            }
            set
            {
                this.conditionField = value;
            }
        }

        [System.Xml.Serialization.XmlTextAttribute()]
        public string[] Text
        {
            get
            {
                return this.textField;
            }
            set
            {
                this.textField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(Form = System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string field
        {
            get
            {
                return this.fieldField;
            }
            set
            {
                this.fieldField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(Form = System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string expression
        {
            get
            {
                return this.expressionField;
            }
            set
            {
                this.expressionField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(Form = System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string wday
        {
            get
            {
                return this.wdayField;
            }
            set
            {
                this.wdayField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute("time-of-day", Form = System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string timeofday
        {
            get
            {
                return this.timeofdayField;
            }
            set
            {
                this.timeofdayField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(Form = System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string @break
        {
            get
            {
                return this.breakField;
            }
            set
            {
                this.breakField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute("require-nested", Form = System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string requirenested
        {
            get
            {
                return this.requirenestedField;
            }
            set
            {
                this.requirenestedField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute("regex", Form = System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string regex1
        {
            get
            {
                return this.regex1Field;
            }
            set
            {
                this.regex1Field = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class dialplanContextExtensionConditionAction
    {

        private string applicationField;

        private string dataField;

        [System.Xml.Serialization.XmlAttributeAttribute(Form = System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string application
        {
            get
            {
                return this.applicationField;
            }
            set
            {
                this.applicationField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(Form = System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string data
        {
            get
            {
                return this.dataField;
            }
            set
            {
                this.dataField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class dialplanContextExtensionConditionAntiaction
    {

        private string applicationField;

        private string dataField;

        [System.Xml.Serialization.XmlAttributeAttribute(Form = System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string application
        {
            get
            {
                return this.applicationField;
            }
            set
            {
                this.applicationField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(Form = System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string data
        {
            get
            {
                return this.dataField;
            }
            set
            {
                this.dataField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class dialplanContextExtensionConditionRegex
    {

        private string fieldField;

        private string expressionField;

        [System.Xml.Serialization.XmlAttributeAttribute(Form = System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string field
        {
            get
            {
                return this.fieldField;
            }
            set
            {
                this.fieldField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(Form = System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string expression
        {
            get
            {
                return this.expressionField;
            }
            set
            {
                this.expressionField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class dialplanContextExtensionConditionCondition
    {

        private string fieldField;

        private string expressionField;

        [System.Xml.Serialization.XmlAttributeAttribute(Form = System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string field
        {
            get
            {
                return this.fieldField;
            }
            set
            {
                this.fieldField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(Form = System.Xml.Schema.XmlSchemaForm.Qualified)]
        public string expression
        {
            get
            {
                return this.expressionField;
            }
            set
            {
                this.expressionField = value;
            }
        }
    }
}
