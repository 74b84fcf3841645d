// Stand-in for the PAL Plus driver: method scripts in the stand-in's XML format (see README.md,
// "Method scripts") and their parameter definitions and validation messages.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using Ctc.Palplus.Integration.Driver.Modules;

namespace Ctc.Palplus.Integration.Driver.Entities
{
    #region MethodDefinition

    /// <summary>
    /// A parsed <Method> element: its method parameters, sample parameters and attributes.
    /// </summary>
    internal sealed class MethodDefinition : IMethodDefinition
    {
        public const string BarcodeResult = "Barcode";

        private readonly List<ParameterDefinition> m_methodParameters = new List<ParameterDefinition>();
        private readonly List<ParameterDefinition> m_sampleParameters = new List<ParameterDefinition>();
        private readonly ParameterCollection m_metadata = new ParameterCollection();

        private MethodDefinition(XElement root)
        {
            Name = XmlText.Required(root, "Name");
            CycleName = XmlText.Optional(root, "Cycle", Name);
            ScriptVersion = XmlText.Optional(root, "Version", string.Empty);
            Description = XmlText.Optional(root, "Description", string.Empty);
            Injects = XmlText.ParseBoolean(XmlText.Optional(root, "Injects", "false"));
            Result = XmlText.Optional(root, "Result", string.Empty);
            m_metadata.SetValue("Overlappable", XmlText.ParseBoolean(XmlText.Optional(root, "Overlappable", "false")));

            foreach (XElement element in root.Elements())
            {
                if (element.Name.LocalName == "Parameter")
                {
                    m_methodParameters.Add(new ParameterDefinition(element));
                }
                else if (element.Name.LocalName == "SampleParameter")
                {
                    m_sampleParameters.Add(new ParameterDefinition(element));
                }
            }
        }

        public static MethodDefinition Parse(Stream script)
        {
            return FromDocument(XDocument.Load(script));
        }

        public static MethodDefinition Parse(string scriptText)
        {
            return FromDocument(XDocument.Parse(scriptText));
        }

        private static MethodDefinition FromDocument(XDocument document)
        {
            if ((document.Root == null) || (document.Root.Name.LocalName != "Method"))
            {
                throw new FormatException("A method script needs the root element <Method>.");
            }
            return new MethodDefinition(document.Root);
        }

        public string Name { get; }

        public string CycleName { get; }

        public string ScriptVersion { get; }

        public string Description { get; }

        /// <summary>
        /// True when a job of this method injects (raises SignalInjected while it runs).
        /// </summary>
        public bool Injects { get; }

        /// <summary>
        /// What a job answers: "Barcode" for its vial's barcode, "" for nothing.
        /// </summary>
        public string Result { get; }

        public IEnumerable<IParameterDefinition> MethodParameters
        {
            get
            {
                return m_methodParameters.ToArray();
            }
        }

        public IEnumerable<IParameterDefinition> SampleParameters
        {
            get
            {
                return m_sampleParameters.ToArray();
            }
        }

        public ParameterCollection Metadata
        {
            get
            {
                return m_metadata.Clone();
            }
        }

        public IParameterDefinition GetSampleParameter(string name)
        {
            return m_sampleParameters.FirstOrDefault(p => p.Name == name);
        }

        /// <summary>
        /// The method or sample parameter of that name, or null.
        /// </summary>
        internal ParameterDefinition FindParameter(string name)
        {
            return m_methodParameters.FirstOrDefault(p => p.Name == name) ?? m_sampleParameters.FirstOrDefault(p => p.Name == name);
        }

        /// <summary>
        /// The method as XML, for the method editor packet.
        /// </summary>
        internal XElement ToXml(string loadedName)
        {
            XElement element = new XElement("MethodEditor",
                new XAttribute("Name", loadedName),
                new XAttribute("Cycle", CycleName),
                new XAttribute("Version", ScriptVersion),
                new XAttribute("Description", Description));
            element.Add(m_methodParameters.Select(p => p.ToXml("Parameter")));
            element.Add(m_sampleParameters.Select(p => p.ToXml("SampleParameter")));
            return element;
        }
    }

    #endregion

    #region ParameterDefinition

    /// <summary>
    /// A <Parameter> or <SampleParameter>: Type Module, Double, Int32, Boolean or String; its
    /// Default, Minimum and Maximum are typed by that type.
    /// </summary>
    internal sealed class ParameterDefinition : IParameterDefinition
    {
        private readonly List<ParameterOption> m_options = new List<ParameterOption>();

        public ParameterDefinition(XElement element)
        {
            Name = XmlText.Required(element, "Name");
            TypeName = XmlText.Optional(element, "Type", "String");
            ValueType = ToValueType(TypeName, Name);
            ModuleType = XmlText.Optional(element, "ModuleType", string.Empty);
            DisplayName = XmlText.Optional(element, "DisplayName", Name);
            Description = XmlText.Optional(element, "Description", string.Empty);
            UnitSymbol = XmlText.Optional(element, "Unit", string.Empty);
            DefaultValue = ParseValue((string)element.Attribute("Default"));
            MinValue = ParseValue((string)element.Attribute("Minimum"));
            MaxValue = ParseValue((string)element.Attribute("Maximum"));

            foreach (XElement option in element.Elements("Option"))
            {
                m_options.Add(new ParameterOption(XmlText.Required(option, "Name"), (string)option.Attribute("Value")));
            }
        }

        public string Name { get; }

        public string DisplayName { get; }

        public string Description { get; }

        public string UnitSymbol { get; }

        public Type ValueType { get; }

        public object DefaultValue { get; }

        public object MinValue { get; }

        public object MaxValue { get; }

        public IEnumerable<IParameterOption> ParameterOptions
        {
            get
            {
                return m_options.ToArray();
            }
        }

        /// <summary>
        /// The type name as written in the script (Module, Double, Int32, Boolean, String).
        /// </summary>
        public string TypeName { get; }

        /// <summary>
        /// For a Module parameter: the type name its modules answer to ("" for any module).
        /// </summary>
        public string ModuleType { get; }

        /// <summary>
        /// The attribute's value; a Double is converted from this definition's unit to unit.
        /// </summary>
        public object GetValue(ParameterAttribute attribute, string unit)
        {
            object value;
            switch (attribute)
            {
                case ParameterAttribute.Default:
                    value = DefaultValue;
                    break;
                case ParameterAttribute.Minimum:
                    value = MinValue;
                    break;
                case ParameterAttribute.Maximum:
                    value = MaxValue;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(attribute));
            }

            if ((value is double) && (string.IsNullOrEmpty(unit) == false) && (string.IsNullOrEmpty(UnitSymbol) == false))
            {
                return Units.Convert((double)value, UnitSymbol, unit);
            }
            return value;
        }

        internal XElement ToXml(string elementName)
        {
            XElement element = new XElement(elementName,
                new XAttribute("Name", Name),
                new XAttribute("DisplayName", DisplayName),
                new XAttribute("Type", TypeName));
            AddIfPresent(element, "ModuleType", ModuleType);
            AddIfPresent(element, "Unit", UnitSymbol);
            AddIfPresent(element, "Default", XmlText.Format(DefaultValue));
            AddIfPresent(element, "Minimum", XmlText.Format(MinValue));
            AddIfPresent(element, "Maximum", XmlText.Format(MaxValue));
            AddIfPresent(element, "Description", Description);
            foreach (ParameterOption option in m_options)
            {
                XElement optionElement = new XElement("Option", new XAttribute("Name", option.Name));
                AddIfPresent(optionElement, "Value", (string)option.Value);
                element.Add(optionElement);
            }
            return element;
        }

        private static void AddIfPresent(XElement element, string attributeName, string value)
        {
            if (string.IsNullOrEmpty(value) == false)
            {
                element.Add(new XAttribute(attributeName, value));
            }
        }

        private static Type ToValueType(string typeName, string parameterName)
        {
            switch (typeName)
            {
                case "Module":
                    return typeof(IModule);
                case "Double":
                    return typeof(double);
                case "Int32":
                    return typeof(int);
                case "Boolean":
                    return typeof(bool);
                case "String":
                    return typeof(string);
                default:
                    throw new FormatException("Parameter '" + parameterName + "' has an unknown Type '" + typeName + "'.");
            }
        }

        /// <summary>
        /// Text of an attribute typed by the value type; Module values stay text; null stays null.
        /// </summary>
        private object ParseValue(string text)
        {
            if (text == null)
            {
                return null;
            }
            if (ValueType == typeof(double))
            {
                return XmlText.ParseDouble(text);
            }
            if (ValueType == typeof(int))
            {
                return XmlText.ParseInt32(text);
            }
            if (ValueType == typeof(bool))
            {
                return XmlText.ParseBoolean(text);
            }
            return text;
        }
    }

    #endregion

    #region ParameterOption

    internal sealed class ParameterOption : IParameterOption
    {
        public ParameterOption(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    #endregion

    #region ValidationMessage

    /// <summary>
    /// A value outside its definition's Minimum..Maximum. GetMessage formats
    /// {0} parameter name, {1} value, {2} minimum, {3} maximum, {4} unit (all in the definition's unit).
    /// </summary>
    internal sealed class ValidationMessage : IValidationMessage
    {
        public const string ValueOutOfRangeTopic = "ValueOutOfRange";

        private readonly object[] m_arguments;

        public ValidationMessage(string topic, string parameterName, double value, object minimum, object maximum, string unit)
        {
            Topic = topic;
            m_arguments = new object[] { parameterName, value, minimum, maximum, unit };
        }

        public string Topic { get; }

        public string GetMessage(string format)
        {
            return string.Format(CultureInfo.InvariantCulture, format ?? Topic, m_arguments);
        }
    }

    #endregion
}
