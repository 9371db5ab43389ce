/*
 * Describes one field of a structure: its name, data type, and optional units, description, range
 * limits and expression. Built from XML, it reads the Name attribute and then the children. The
 * Expression element is found first so it can be passed to the data type parser. The first child
 * node is always taken as the data type, and the remaining children supply the range limits, units
 * and description, with the limits parsed against the data type already built. Equality compares
 * every stored member, while the hash uses the name alone.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Xml;
using Newtonsoft.Json;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    [JsonObject(MemberSerialization.OptIn)]
    [Serializable]
    public class StructureFieldDescriptor
    {
        [JsonProperty(PropertyName = "Name")]
        string _name;

        [JsonProperty(PropertyName = "Description")]
        string _description;

        [JsonProperty(PropertyName = "Units")]
        string _units;

        [JsonProperty(PropertyName = "Minimum")]
        RangeLimitDescriptor _minimum;

        [JsonProperty(PropertyName = "Maximum")]
        RangeLimitDescriptor _maximum;

        [JsonProperty(PropertyName = "DataTypeDescriptor")]
        IDataTypeDescriptor _dataTypeDescriptor;

        [JsonProperty(PropertyName = "ExpressionDescriptor")]
        ExpressionDescriptor _expressionDescriptor;

        [JsonConstructor]
        public StructureFieldDescriptor()
        {
        }

        /// <summary>
        /// Attributes come first so that _name is set before range limits and error messages use
        /// it. Throws FormatException when Name is missing and XmlException when no data type is
        /// produced.
        /// </summary>
        public StructureFieldDescriptor(XmlNode fieldNode, int schemaVersion, IDictionary enumerationDescriptors, bool nullTerminateMaxLengthStrings)
        {
            ParseAttributes(fieldNode);
            ParseSubElements(fieldNode, schemaVersion, enumerationDescriptors, nullTerminateMaxLengthStrings);
        }

        /// <summary>
        /// Range limits, description and expression stay null; units default to null.
        /// </summary>
        public StructureFieldDescriptor(string name, IDataTypeDescriptor dataTypeDescriptor, string units = null)
        {
            _name = name;
            _dataTypeDescriptor = dataTypeDescriptor;
            _units = units;
        }

        public StructureFieldDescriptor(BitFieldDescriptor bitFieldDescriptor)
            : this(bitFieldDescriptor.Name, bitFieldDescriptor.DataTypeDescriptor, bitFieldDescriptor.Units)
        { }

        public string Name => _name;

        public IDataTypeDescriptor DataTypeDescriptor => _dataTypeDescriptor;

        public string Units => _units;

        /// <summary>
        /// The range limits, unlike the other members, can be replaced after construction, and
        /// doing so changes the result of Equals.
        /// </summary>
        public RangeLimitDescriptor Maximum
        {
            get { return _maximum; }
            set { _maximum = value; }
        }

        public RangeLimitDescriptor Minimum
        {
            get { return _minimum; }
            set { _minimum = value; }
        }

        public string Description => _description;

        public ExpressionDescriptor ExpressionDescriptor => _expressionDescriptor;

        private void ParseAttributes(XmlNode fieldNode)
        {
            foreach (XmlNode attribute in fieldNode.Attributes)
            {
                if (attribute.Name.Equals("Name"))
                {
                    _name = attribute.Value;
                }
                else
                {
                    Trace.WriteLine("Unexpected attribute in Structure Field definition.", "SID Parser");
                }
            }

            if (_name == null)
            {
                Trace.WriteLine("Missing Name attribute in Field definition in Structure in SID file.", "SID Parser");
                throw new FormatException("Missing Name attribute in Field definition in Structure in SID file.");
            }
        }

        /// <summary>
        /// The expression must be read before the data type because the parser receives
        /// _expressionDescriptor. Child 0 is consumed as the data type, so the loop starts at 1.
        /// </summary>
        private void ParseSubElements(XmlNode fieldNode, int schemaVersion, IDictionary enumerationDescriptors, bool nullTerminateMaxLengthStrings)
        {
            ParseExpressionDescriptor(fieldNode);
            ParseDataType(fieldNode.FirstChild, schemaVersion, enumerationDescriptors, nullTerminateMaxLengthStrings);

            for (int x = 1; x < fieldNode.ChildNodes.Count; x++)
            {
                // A repeated Minimum, Maximum, Units or Description element overwrites the earlier
                // one, so the last one wins.
                if (fieldNode.ChildNodes[x].Name.Equals("Minimum"))
                {
                    _minimum = RangeLimitDescriptor.Parse(fieldNode.ChildNodes[x], _name, _dataTypeDescriptor);
                }
                else if (fieldNode.ChildNodes[x].Name.Equals("Maximum"))
                {
                    _maximum = RangeLimitDescriptor.Parse(fieldNode.ChildNodes[x], _name, _dataTypeDescriptor);
                }
                else if (fieldNode.ChildNodes[x].Name.Equals("Units"))
                {
                    _units = fieldNode.ChildNodes[x].InnerText;
                }
                else if (fieldNode.ChildNodes[x].Name.Equals("Description"))
                {
                    _description = fieldNode.ChildNodes[x].InnerText;
                }
                else
                {
                    Trace.WriteLine(string.Format("Unsupported Element ({0}) found in Structure Field ({1}) in SID file.", fieldNode.ChildNodes[x].Name, Name), "SID Parser");
                }
            }
        }

        private void ParseDataType(XmlNode dataTypeNode, int schemaVersion, IDictionary enumerationDescriptors, bool nullTerminateMaxLengthStrings)
        {
            // A new parser is created for each field; a null result means no data type element,
            // and XmlException is thrown.
            var parser = new DataTypeParser(schemaVersion, enumerationDescriptors);

            _dataTypeDescriptor = parser.ParseDataType(dataTypeNode, _expressionDescriptor, nullTerminateMaxLengthStrings);

            if (_dataTypeDescriptor == null)
                throw new System.Xml.XmlException(string.Format("Missing required data type element in Structure Field ({0}) in SID file.", Name));
        }

        /// <summary>
        /// Index 0 is skipped because it is the data type element; with several Expression
        /// elements, the last one is kept.
        /// </summary>
        private void ParseExpressionDescriptor(XmlNode fieldNode)
        {
            for (int x = 1; x < fieldNode.ChildNodes.Count; x++)
            {
                if (fieldNode.ChildNodes[x].Name.Equals("Expression"))
                {
                    _expressionDescriptor = new ExpressionDescriptor(fieldNode.ChildNodes[x]);
                }
            }
        }

        public override bool Equals(object other)
        {
            var that = other as StructureFieldDescriptor;
            if (that == null)
                return false;
            // The static Equals lets null members match null, so fields built from bare name and
            // type compare equal when those match.
            return Equals(_name, that._name)
                && Equals(_dataTypeDescriptor, that._dataTypeDescriptor)
                && Equals(_minimum, that._minimum)
                && Equals(_maximum, that._maximum)
                && Equals(_units, that._units)
                && Equals(_description, that._description)
                && Equals(_expressionDescriptor, that._expressionDescriptor);
        }

        /// <summary>
        /// Consistent with Equals, since equal fields have equal names. It requires a non-null
        /// name; a field built by the parameterless constructor and never given one throws here.
        /// </summary>
        public override int GetHashCode()
        {
            return _name.GetHashCode();
        }
    }
}
