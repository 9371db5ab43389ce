/*
 * Parses one Data Item XML element into a ParameterDescriptor and stores it in dictionaries the
 * caller owns. Array types go into the array dictionary, and everything else, including bit-field
 * sub-parameters, goes into the parameter dictionary. ParseDataItem runs the steps in a fixed
 * order: attributes, then the data type from the first child, then the remaining children, because
 * initial values and range limits are converted through the data type descriptor. It then forces
 * read-only strings to ReadOnly and fills enumeration defaults. Any failure is traced with the
 * item name, and the item is skipped without stopping the rest of the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace Obtanix.Sid
{
    /// <summary>
    /// Converts a Data Item XML node into a suitable CommunicationParameter class.
    /// </summary>
    internal class DataItemParser
    {
        private readonly XmlNode _dataItemNode;                         
        private string _name;                                                   
        /// <summary>
        /// Set from the Handle attribute, or replaced by a CommunicationProperties child element;
        /// ParseSubElements throws if it is still null.
        /// </summary>
        private CommunicationProperties _communicationProperties;   
        private AccessType _access;                                         
        private TextValue _initialValue;                                        
        /// <summary>
        /// Null until a Minimum or Maximum child is parsed; enumerated integers fall back to their
        /// data type's default limits.
        /// </summary>
        private RangeLimitDescriptor _minimum;                                 
        private RangeLimitDescriptor _maximum;                                 
        private string _units;                                                  
        private int _readSecurityLevel;                                    
        private int _writeSecurityLevel;                                  
        private string _description;                                            
        private uint _nonVolatileGroupNumber;                               
        private IDataTypeDescriptor _dataTypeDescriptor; 
        private readonly IDictionary _arrayDescriptors;                   
        private readonly IDictionary _parameterDescriptors;  
        private readonly IDictionary _enumerationDescriptors; 
        /// <summary>
        /// Prepended to _name to form the stored name; empty when the shorter constructor is used.
        /// </summary>
        private readonly string _namePrefix;                
        /// <summary>
        /// Stays null unless an Address attribute is present.
        /// </summary>
        private uint? _address; 
        private ExpressionDescriptor _expressionDescriptor; 
        private readonly int  _schemaVersion; 
        /// <summary>
        /// True if any one of three sources marks the item hidden: a hidden Access value,
        /// UserVisible false, or Hidden true.
        /// </summary>
        private bool _isHidden; 
        private readonly bool _nullTerminateMaxLengthStrings;


        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="schemaVersion">Version of schema parsing for.</param>
        /// <param name="dataItemNode">Xml node containing Data Item.</param>
        /// <param name="arrayDescriptors">Communication Arrays found in the SID file.</param>
        /// <param name="parameterDescriptors">Communication Parameters found in the SID file.</param>
        /// <param name="enumerationDescriptors">Hash of Enumerations found in the SID file.</param>
        /// <param name="nullTerminateMaxLengthStrings">true if max length strings should be null-terminated</param>
        public DataItemParser(int schemaVersion, XmlNode dataItemNode, IDictionary arrayDescriptors, IDictionary parameterDescriptors, IDictionary enumerationDescriptors, bool nullTerminateMaxLengthStrings)
            : this(schemaVersion, dataItemNode, arrayDescriptors, parameterDescriptors, enumerationDescriptors, string.Empty, nullTerminateMaxLengthStrings)
        {
        }

        /// <summary>
        /// Filled by BitFieldsDescriptor.CreateParameterDescriptors, then added to the parameter
        /// dictionary after the main descriptor.
        /// </summary>
        private readonly List<ParameterDescriptor> _bitFieldParameterDescriptors = new List<ParameterDescriptor>();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="schemaVersion">Schema version to parse for.</param>
        /// <param name="dataItemNode">Xml node containing Data Item.</param>
        /// <param name="arrayDescriptors">Communication Arrays found in the SID file.</param>
        /// <param name="parameterDescriptors">Communication Parameters found in the SID file.</param>
        /// <param name="enumerationDescriptors">Hash of Enumerations found in the SID file.</param>
        /// <param name="namePrefix">Determined from the name of the Data Item element's parent.</param>
        /// <param name="nullTerminateMaxLengthStrings">true if the maximum length strings should be null-terminated</param>
        public DataItemParser(int schemaVersion, XmlNode dataItemNode, IDictionary arrayDescriptors, IDictionary parameterDescriptors, IDictionary enumerationDescriptors, string namePrefix, bool nullTerminateMaxLengthStrings)
        {
            _schemaVersion = schemaVersion;
            _dataItemNode = dataItemNode;
            _arrayDescriptors = arrayDescriptors;
            _parameterDescriptors = parameterDescriptors;
            _enumerationDescriptors = enumerationDescriptors;
            _namePrefix = namePrefix;
            _nullTerminateMaxLengthStrings = nullTerminateMaxLengthStrings;
        }

        /// <summary>
        /// Convert the node into a Parameter (or Array) and add it to the hashes.
        /// </summary>
        public void ParseDataItem()
        {
            // Everything below shares this catch; if a dictionary Add throws partway, the entries
            // added before it stay and the later bit fields are skipped.
            try
            {
                // Order matters: ParseSubElements needs _dataTypeDescriptor to convert
                // InitialValue, Minimum and Maximum text.
                ParseAttributes();
                ParseDataType();
                ParseSubElements();

                //if data type descriptor is a bit fields, create the parameter descriptors
                if (_dataTypeDescriptor is BitFieldsDescriptor)
                {
                    ((BitFieldsDescriptor) _dataTypeDescriptor).CreateParameterDescriptors(_namePrefix + _name,
                                                                    _access, _isHidden, _initialValue,
                                                                    _readSecurityLevel, _writeSecurityLevel,
                                                                    _nonVolatileGroupNumber,
                                                                    _bitFieldParameterDescriptors);
                }

                // If a string is readonly, set the access to readonly.
                if (_dataTypeDescriptor is StringDescriptor && !((StringDescriptor) _dataTypeDescriptor).HasWriteCapacity)
                {
                    // Applied after parsing, so it overrides whatever the Access attribute gave
                    // for a string without write capacity.
                    _access = AccessType.ReadOnly;
                }
                // If an Enumerated Integer has no value initialValue, then
                // the default initialValue is the Enumeration Name with 
                // the value of the minimum range.
                if (_dataTypeDescriptor is EnumeratedIntegerDescriptor)
                {
                    if (_minimum == null)
                    {
                        // Defaults from the descriptor apply only where the element supplied no
                        // Minimum or Maximum child.
                        _minimum = _dataTypeDescriptor.DefaultMinimumRangeLimit();
                    }
                    if (_maximum == null)
                    {
                        _maximum = _dataTypeDescriptor.DefaultMaximumRangeLimit();
                    }

                    // The parsed initial value is replaced by the enumeration's name for it, so
                    // the stored text is the symbolic name.
                    if (_initialValue != null) _initialValue = new TextValue(((EnumeratedIntegerDescriptor)_dataTypeDescriptor).Enumeration.GetName(_initialValue));
                }

                // Add parameter to hash.
                ParameterDescriptor communicationParameter = new ParameterDescriptor(
                    _namePrefix + _name, _communicationProperties, _address, _access, _isHidden, _dataTypeDescriptor,
                    _readSecurityLevel, _writeSecurityLevel, _initialValue, _minimum, _maximum,
                    _expressionDescriptor, _units, _description, _nonVolatileGroupNumber);
                // Arrays and other types go into separate dictionaries, both keyed by the
                // prefixed, dot-escaped name.
                if (_dataTypeDescriptor is IArrayDescriptor)
                    _arrayDescriptors.Add(communicationParameter.Name, communicationParameter);
                else
                    _parameterDescriptors.Add(communicationParameter.Name, communicationParameter);

                //add bit field parameter descriptions
                foreach (ParameterDescriptor parameterDescriptor in _bitFieldParameterDescriptors)
                {
                    _parameterDescriptors.Add(parameterDescriptor.Name, parameterDescriptor);
                }

            }
            catch (Exception ex)
            {
                // _name is still null here if the failure came before the Name attribute was read.
                Trace.WriteLine(string.Format("Error in Data Item element ({0}): {1}", _name, ex.Message), "SID Parser");
            }
        }

        /// <summary>
        /// Convert XML attributes.
        /// </summary>
        private void ParseAttributes()
        {
            // Attributes can come in any order, so these locals collect the hidden sources and are
            // combined only after the loop.
            bool legacyAccessIsHidden = false;
            bool userVisible = true;
            bool isHidden = false;

            foreach (XmlNode attributeNode in _dataItemNode.Attributes)
            {
                if (attributeNode.Name.Equals("Name"))
                {
                    _name = XmlConvert.DecodeName(attributeNode.Value);
                    // Each dot is doubled, so "Motor.Speed" becomes "Motor..Speed"; the bit-field
                    // base name built in ParseDataItem uses this escaped form.
                    _name = _name.Replace(".", ".."); // needed for parameter name escaping
                }
                else if (attributeNode.Name.Equals("Handle"))
                {
                    // Properties carry only the handle; a later CommunicationProperties element
                    // replaces them completely.
                    _communicationProperties = new CommunicationProperties(XmlConvert.ToUInt32(attributeNode.Value), null, null);
                }
                else if (attributeNode.Name.Equals("Access"))
                {
                    // The trace context uses the name read so far, which is null if Access comes
                    // before Name.
                    _access = AccessTypeFunctions.Parse(attributeNode, $"Data Item ({_name})", out legacyAccessIsHidden);
                }
                else if (attributeNode.Name.Equals("UserVisible"))
                {
                    userVisible = XmlConvert.ToBoolean(attributeNode.Value);
                }
                else if (attributeNode.Name.Equals("Hidden"))
                {
                    isHidden = XmlConvert.ToBoolean(attributeNode.Value);
                }
                else if (attributeNode.Name.Equals("Address"))
                {
                    _address = XmlConvert.ToUInt32(attributeNode.Value);
                }
                else
                {
                    Trace.WriteLine($"Unexpected attribute ({attributeNode.Name}) in Data Item ({_name}) in SID file.",
                                  "SID Parser");
                }
            }

            // Example: Access "HiddenRead" with UserVisible true and no Hidden attribute still
            // gives _isHidden true.
            _isHidden = legacyAccessIsHidden || !userVisible || isHidden;

            // Checked after the loop because Name may be any attribute, not only the first.
            if (_name == null)
            {
                throw new XmlException("Missing required attribute(s)");
            }
        }

        /// <summary>
        /// Convert XML Data Type node into a Communication Data Type.
        /// </summary>
        private void ParseDataType()
        {
            // The data type always comes from the first child node; here BitVector goes to
            // BitFieldsDescriptor rather than to DataTypeParser.
            if (_dataItemNode.FirstChild.Name.Equals("BitVector"))
            {
                _dataTypeDescriptor = BitFieldsDescriptor.Parse(_dataItemNode.FirstChild, _enumerationDescriptors);
            }
            else
            {
                // The expression is read before the data type because array types receive it as
                // their length descriptor.
                ParseExpressionDescriptor();
                _dataTypeDescriptor =
                    new DataTypeParser(_schemaVersion, _enumerationDescriptors).ParseDataType(_dataItemNode.FirstChild,
                                                                                          _expressionDescriptor,
                                                                                          _nullTerminateMaxLengthStrings);                
            }

            // DataTypeParser returns null for unknown element names or missing enumerations; this
            // exception ends up in ParseDataItem's catch.
            if (_dataTypeDescriptor == null)
            {
                throw new XmlException("Unsupported Data Type");
            }
        }

        private void ParseExpressionDescriptor()
        {
            // Starts at 1 because child 0 is the data type; if several Expression elements exist,
            // the last one wins.
            for (int childIndex = 1; childIndex < _dataItemNode.ChildNodes.Count; childIndex++)
            {
                XmlNode childNode = _dataItemNode.ChildNodes[childIndex];
                if (childNode.Name.Equals("Expression"))
                {
                    _expressionDescriptor = new ExpressionDescriptor(childNode);
                }
            }
        }

        /// <summary>
        /// Parse the sub-elements.
        /// </summary>
        private void ParseSubElements()
        {
            // Reset so limits come only from this element's children.
            _minimum = null;
            _maximum = null;
            SecurityParser securityParser = new SecurityParser("Data Item (" + _name + ")");
            for (int childIndex = 1; childIndex < _dataItemNode.ChildNodes.Count; childIndex++)
            {
                XmlNode childNode = _dataItemNode.ChildNodes[childIndex];
                // Expression was already consumed before the data type was built.
                if (childNode.Name.Equals("Expression")) continue;
                if (childNode.Name.Equals("InitialValue"))
                {
                    try
                    {
                        // If the text cannot be converted, the error is only logged, and
                        // _initialValue keeps any earlier value, which is null by default.
                        _initialValue = _dataTypeDescriptor.CreateValue(childNode.InnerText);
                    }
                    catch (ArgumentException)
                    {
                        Trace.WriteLine("Invalid initial value in Data Item element (" + _name + ")",
                                      "SID Parser");
                    }
                }
                else if (childNode.Name.Equals("CommunicationProperties"))
                {
                    _communicationProperties = CommunicationProperties.Parse(childNode);
                }
                else if (childNode.Name.Equals("Minimum"))
                {
                    // Range limits are converted with the data type descriptor, which
                    // ParseDataType must already have set.
                    _minimum = RangeLimitDescriptor.Parse(childNode, _name, _dataTypeDescriptor);
                }
                else if (childNode.Name.Equals("Maximum"))
                {
                    _maximum = RangeLimitDescriptor.Parse(childNode, _name, _dataTypeDescriptor);
                }
                else if (childNode.Name.Equals("Units"))
                {
                    _units = childNode.InnerText;
                }
                else if (childNode.Name.Equals("Security"))
                {
                    // Every Security element feeds the same SecurityParser, and its levels are
                    // read only after the loop.
                    securityParser.Parse(childNode);
                }
                else if (childNode.Name.Equals("Description"))
                {
                    _description = childNode.InnerText;
                }
                else if (childNode.Name.Equals("NonVolatileGroupId"))
                {
                    _nonVolatileGroupNumber = XmlConvert.ToUInt32(childNode.InnerText);
                }
                else
                {
                    Trace.WriteLine("Unsupported Element (" + childNode.Name + ") found in Data Item (" + _name +
                                  ") in SID file.", "SID Parser");
                }
            }

            // A Handle attribute or a CommunicationProperties element must have supplied
            // properties by now.
            if (_communicationProperties == null)
            {
                throw new XmlException("Missing required communication properties");
            }

            _readSecurityLevel = securityParser.ReadLevel;
            _writeSecurityLevel = securityParser.WriteLevel;
        }
    }
}
