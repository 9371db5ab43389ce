/*
 * Parses one bit-field element of a SID XML definition into a name, size, position, signedness,
 * range limits, units and description. From these it picks the data-type descriptor that reads and
 * writes that field inside the enclosing integer. The constructor keeps a fixed order: attributes
 * first, then the data-type descriptor, then the child elements, because Minimum and Maximum
 * parsing needs the descriptor already built. CreateParameterDescriptor turns the field into a
 * standalone parameter named "prefix-field". That parameter's descriptor is a copy bound to the
 * prefix as its base name, and its initial value is cut out of the base value.
 */
namespace Obtanix.Sid.Descriptors
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Xml;
    using Newtonsoft.Json;

    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class BitFieldDescriptor
    {
        [JsonProperty(PropertyName = "Name")]
        private string _name;
        /// <summary>
        /// When the XML omits them, the field defaults to 1 bit and signed.
        /// </summary>
        [JsonProperty(PropertyName = "Size")]
        private int _size = 1;
        [JsonProperty(PropertyName = "Position")]
        private int _position;
        [JsonProperty(PropertyName = "IsSigned")]
        private bool _isSigned = true;
        [JsonProperty(PropertyName = "UserVisible")]
        private bool _userVisible = true;
        [JsonProperty(PropertyName = "Description")]
        private string _description;
        [JsonProperty(PropertyName = "Units")]
        private string _units;
        [JsonProperty(PropertyName = "Minimum")]
        private RangeLimitDescriptor _minimum;
        [JsonProperty(PropertyName = "Maximum")]
        private RangeLimitDescriptor _maximum;
        [JsonProperty(PropertyName = "DataTypeDescriptor")]
        private IBitFieldDataTypeDescriptor _dataTypeDescriptor;

        [JsonConstructor]
        private BitFieldDescriptor()
        {
            // for use in Json serialization
        }

        /// <summary>
        /// isBaseSigned is the enclosing integer's signedness. It only reaches one-bit boolean
        /// fields, while integer and enumerated fields use their own IsSigned attribute.
        /// </summary>
        public BitFieldDescriptor(XmlNode fieldNode, IDictionary enumerationDescriptors, bool isBaseSigned)
        {
            {
                // The enumeration name is captured through a callback, so it stays null when the
                // attribute is absent. CreateDataTypeDescriptor relies on that null to choose a
                // boolean for one-bit fields.
                string enumeration = null;

                ParseAttributes(fieldNode, enumAttribute =>
                {
                    enumeration = enumAttribute;
                });

                CreateDataTypeDescriptor(enumeration, enumerationDescriptors, isBaseSigned);
            }

            ParseSubElements(fieldNode);
        }

        public string Name
        {
            get { return _name; }
        }

        public string Units
        {
            get { return _units; }
        }

        public IBitFieldDataTypeDescriptor DataTypeDescriptor
        {
            get { return _dataTypeDescriptor; }
        }

        private void ParseAttributes(XmlNode fieldNode, Action<string> setEnumeration)
        {
            var positionPresent = false;

            foreach (XmlNode attribute in fieldNode.Attributes)
            {
                if (attribute.Name.Equals("Name"))
                {
                    // Each dot in the name is doubled, so "A.B" is stored as "A..B".
                    _name = attribute.Value.Replace(".", "..");
                }
                else if (attribute.Name.Equals("Position"))
                {
                    _position = XmlConvert.ToInt32(attribute.Value);
                    positionPresent = true;
                }
                else if (attribute.Name.Equals("Size"))
                {
                    _size = XmlConvert.ToInt32(attribute.Value);
                }
                else if (attribute.Name.Equals("IsSigned"))
                {
                    _isSigned = bool.Parse(attribute.Value);
                }
                else if (attribute.Name.Equals("UserVisible"))
                {
                    _userVisible = bool.Parse(attribute.Value);
                }
                else if (attribute.Name.Equals("Enumeration"))
                {
                    setEnumeration(attribute.Value);
                }
                else
                {
                    // Unknown attributes are only traced, not rejected.
                    Trace.WriteLine("Unexpected attribute in BitField definition.", "SID Parser");
                }
            }

            // Name and Position are required, and a missing one raises XmlException. Size,
            // IsSigned and UserVisible fall back to their defaults.
            if (null == _name || false == positionPresent)
            {
                throw new XmlException("Missing required attribute(s)");
            }
        }

        private void ParseSubElements(XmlNode fieldNode)
        {
            foreach (XmlNode subNode in fieldNode.ChildNodes)
            {
                // Range limits are parsed against the data-type descriptor built in the
                // constructor before this method runs.
                if (subNode.Name.Equals("Minimum"))
                {
                    _minimum = RangeLimitDescriptor.Parse(subNode, _name, _dataTypeDescriptor);
                }
                else if (subNode.Name.Equals("Maximum"))
                {
                    _maximum = RangeLimitDescriptor.Parse(subNode, _name, _dataTypeDescriptor);
                }
                else if (subNode.Name.Equals("Units"))
                {
                    _units = subNode.InnerText;
                }
                else if (subNode.Name.Equals("Description"))
                {
                    _description = subNode.InnerText;
                }
                else
                {
                    // Any other child node, including XML comment nodes, is traced and skipped.
                    Trace.WriteLine(
                        string.Format("Unsupported Element ({0}) found in Data Item ({1}) in SID file.", subNode.Name, _name),
                        "SID Parser");
                }
            }
        }

        private void CreateDataTypeDescriptor(string enumeration, IDictionary enumerationDescriptors, bool isBaseSigned)
        {
            // The choice works like this. Size 1 with no Enumeration attribute gives a boolean. A
            // missing or blank enumeration otherwise gives a plain integer, so Size="1" with
            // Enumeration="" gives a one-bit integer. A known enumeration name gives an enumerated
            // integer. Any other name raises XmlException. For example, Size="3" with no
            // enumeration gives a 3-bit integer.
            if (1 == _size && null == enumeration)
            {
                _dataTypeDescriptor = new BitFieldBooleanDescriptor(isBaseSigned, new ParameterName(_name), _position);
            }
            else if (string.IsNullOrWhiteSpace(enumeration))
            {
                _dataTypeDescriptor = new BitFieldIntegerDescriptor(_size, _isSigned, new ParameterName(_name), _position);
            }
            else if (enumerationDescriptors.Contains(enumeration))
            {
                _dataTypeDescriptor = new BitFieldEnumeratedIntegerDescriptor(_size, _isSigned, new ParameterName(_name), (EnumerationDescriptor)enumerationDescriptors[enumeration], _position);
            }
            else
            {
                throw new XmlException(string.Format("Cannot find Enumeration ({0}) in SID file.", enumeration));
            }
        }

        public ParameterDescriptor CreateParameterDescriptor(string namePrefix, AccessType access, bool isHidden, TextValue baseInitialValue, int readSecurityLevel, int writeSecurityLevel, uint nonVolatileGroupNumber)
        {
            // The initial value stays null when no base initial value is given, and also for
            // Execute access.
            var initialValue = default(TextValue);

            if (null != baseInitialValue)
            {
                // The field's text is cut out of the base value and keeps the base value's
                // culture. For enumerated fields this text is the enumeration name.
                initialValue = AccessType.Execute == access ? null : new TextValue(_dataTypeDescriptor.ExtractFieldValue(baseInitialValue), baseInitialValue.CultureInfo);
            }

            // For example, prefix "Status" and field "Mode" give the name "Status-Mode".
            // BitFieldsDescriptor.CreateValue finds parameters by this "-" plus field-name ending,
            // and the copied data-type descriptor takes the prefix as its base parameter name.
            return new ParameterDescriptor(
                string.Format("{0}-{1}", namePrefix, _name),
                new CommunicationProperties(0), null, access, isHidden, _dataTypeDescriptor.CreateCopy(new ParameterName(namePrefix)),
                readSecurityLevel, writeSecurityLevel, initialValue, _minimum, _maximum, _units, _description, nonVolatileGroupNumber);
        }
    }
}
