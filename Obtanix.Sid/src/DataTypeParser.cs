using System;
using System.Collections;
using System.Diagnostics;
using System.Xml;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace Obtanix.Sid
{
    /// <summary>
    /// Convert an XmlNode into a suitable Communication Data Type.
    /// </summary>
    public class DataTypeParser
    {
        private readonly IDictionary _enumerationDescriptors; 
        private readonly int _schemaVersion;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="schemaVersion">Schema to parse for.</param>
        /// <param name="enumerationDescriptors">Hash containing list of Enumerations in the SID file.</param>
        public DataTypeParser(int schemaVersion, IDictionary enumerationDescriptors)
        {
            _enumerationDescriptors = enumerationDescriptors;
            _schemaVersion = schemaVersion;
        }

        /// <summary>
        /// Convert an XmlNode into a suitable Communication Data Type.
        /// </summary>
        /// <param name="dataTypeNode">Node to convert.</param>
        /// <param name="nullTerminateMaxLengthStrings">if true, string parsed will be null terminated</param>
        /// <returns>A suitable data type descriptor, or null.</returns>
        public IDataTypeDescriptor ParseDataType(XmlNode dataTypeNode, bool nullTerminateMaxLengthStrings = true)
        {
            return ParseDataType(dataTypeNode, null, nullTerminateMaxLengthStrings);
        }

        /// <summary>
        /// Convert an XmlNode into a suitable Communication Data Type.
        /// </summary>
        /// <param name="dataTypeNode">Node to convert.</param>
        /// <param name="expression">Descriptor used for interpolation of array lengths, if any.</param>
        /// <param name="nullTerminateMaxLengthStrings">if true, max-length strings will be null-terminated</param>
        /// <returns>A suitable data type descriptor, or null.</returns>
        public IDataTypeDescriptor ParseDataType(XmlNode dataTypeNode, ExpressionDescriptor expression, bool nullTerminateMaxLengthStrings)
        {
            try
            {
                switch (dataTypeNode.Name)
                {
                    case "Integer":
                    case "EnumeratedInteger":
                        return ParseInteger(dataTypeNode);
                    case "Float":
                        return ParseFloat(dataTypeNode);
                    case "FixedReal":
                        return ParseFixedReal(dataTypeNode);
                    case "Boolean":
                        return ParseBoolean(dataTypeNode);
                    case "String":
                        return new StringDescriptor(dataTypeNode, nullTerminateMaxLengthStrings, _schemaVersion);
                    case "Timer":
                        return new TimerDescriptor(dataTypeNode);
                    case "WGTime":
                        return new WgTimeDescriptor(dataTypeNode);
                    case "BitVector":
                        return ParseBitVector(dataTypeNode);
                    case "Array":
                        return ParseArray(dataTypeNode, expression, nullTerminateMaxLengthStrings);
                    case "MultiParamArray":
                        return ParseMultiParamArray(dataTypeNode, expression);
                    case "BitFields":
                        return BitFieldsDescriptor.Parse(dataTypeNode, _enumerationDescriptors);
                }
            }
            catch (Exception ex)
            {
                throw new XmlException(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Creates a suitable Communication Integer data type descriptor, Enumerated Integer, or null.
        /// </summary>
        /// <param name="dataTypeNode">Node to convert.</param>
        /// <returns>
        /// <para>An Integer data type descriptor if conversion was successful (inclues Enumerated Integers).</para>
        /// <para>Otherwise null.</para>
        /// </returns>
        private IDataTypeDescriptor ParseInteger(XmlNode dataTypeNode)
        {
            int size = 0;
            bool signed = true;
            string enumeration = string.Empty;
            bool isEnumerated = false;
            uint maximumPercentageChange = SidDocument.DefaultMaximumPercentageChanged;
            foreach (XmlNode attributeNode in dataTypeNode.Attributes)
            {
                if (attributeNode.Name.Equals("Size"))
                {
                    size = XmlConvert.ToInt32(attributeNode.Value);
                }
                else if (attributeNode.Name.Equals("IsSigned"))
                {
                    signed = bool.Parse(attributeNode.Value);
                }
                else if (attributeNode.Name.Equals("Enumeration"))
                {
                    enumeration = attributeNode.Value;
                    isEnumerated = true;
                }
                else if (attributeNode.Name.Equals("MaximumPercentageChange"))
                {
                    maximumPercentageChange = XmlConvert.ToUInt32(attributeNode.Value);
                }
                else
                {
                    Trace.WriteLine("Unexpected attribute in Integer definition.", "SID Parser");
                }
            }

            if (isEnumerated)
            {
                if (_enumerationDescriptors.Contains(enumeration))
                {
                    return new EnumeratedIntegerDescriptor(size,
                                                  (EnumerationDescriptor)_enumerationDescriptors[enumeration],
                                                  signed);
                }
                // Hmmmm... the specified Enumeration was not found.
                Trace.WriteLine("Cannot find Enumeration (" + enumeration + ") in SID file.", "SID Parser");
                return null;
            }
            return new IntegerDescriptor(size, signed, maximumPercentageChange);
        }

        /// <summary>
        /// Creates a suitable Communication Float data type descriptor or null.
        /// </summary>
        /// <param name="dataTypeNode">Node to convert.</param>
        /// <returns>
        /// <para>A Float data type descriptor if conversion was successful.</para>
        /// <para>Otherwise null.</para>
        /// </returns>
        private IDataTypeDescriptor ParseFloat(XmlNode dataTypeNode)
        {
            FloatDescriptor.PrecisionEnum precision = FloatDescriptor.PrecisionEnum.Single;
            uint maximumPercentageChange = SidDocument.DefaultMaximumPercentageChanged;
            foreach (XmlNode attributeNode in dataTypeNode.Attributes)
            {
                if (attributeNode.Name.Equals("Precision"))
                {
                    if (attributeNode.Value.ToLower().Equals("double"))
                    {
                        precision = FloatDescriptor.PrecisionEnum.Double;
                    }
                }
                else if (attributeNode.Name.Equals("MaximumPercentageChange"))
                {
                    maximumPercentageChange = XmlConvert.ToUInt32(attributeNode.Value);
                }
                else
                {
                    Trace.WriteLine("Unexpected attribute in Float definition.", "SID Parser");
                }
            }
            return new FloatDescriptor(precision, maximumPercentageChange);
        }

        /// <summary>
        /// Creates a suitable Communication Fixed Real data type descriptor or null.
        /// </summary>
        /// <param name="dataTypeNode">Node to convert.</param>
        /// <returns>
        /// <para>A Fixed Real data type descriptor if conversion was successful.</para>
        /// <para>Otherwise null.</para>
        /// </returns>
        private IDataTypeDescriptor ParseFixedReal(XmlNode dataTypeNode)
        {
            int whole = 0;
            int fraction = 0;
            uint maximumPercentageChange = SidDocument.DefaultMaximumPercentageChanged;
            foreach (XmlNode attributeNode in dataTypeNode.Attributes)
            {
                if (attributeNode.Name.Equals("Whole"))
                {
                    whole = XmlConvert.ToInt32(attributeNode.Value);
                }
                else if (attributeNode.Name.Equals("Fraction"))
                {
                    fraction = XmlConvert.ToInt32(attributeNode.Value);
                }
                else if (attributeNode.Name.Equals("MaximumPercentageChange"))
                {
                    maximumPercentageChange = XmlConvert.ToUInt32(attributeNode.Value);
                }
                else
                {
                    Trace.WriteLine("Unexpected attribute in Fixed Real definition.", "SID Parser");
                }
            }
            return new FixedRealDescriptor(whole, fraction, maximumPercentageChange);
        }

        /// <summary>
        /// Creates a suitable Communication Boolean data type descriptor (including Enums) or null.
        /// </summary>
        /// <param name="dataTypeNode">Node to convert.</param>
        /// <returns>
        /// <para>A Boolean data type descriptor if conversion was successful (inclues Enumerated Booleans).</para>
        /// <para>Otherwise null.</para>
        /// </returns>
        private IDataTypeDescriptor ParseBoolean(XmlNode dataTypeNode)
        {
            int size = 0;
            string enumeration = string.Empty;
            bool isEnumerated = false;
            foreach (XmlNode attributeNode in dataTypeNode.Attributes)
            {
                if (attributeNode.Name.Equals("Size"))
                {
                    size = XmlConvert.ToInt32(attributeNode.Value);
                }
                else if (attributeNode.Name.Equals("Enumeration"))
                {
                    enumeration = attributeNode.Value;
                    isEnumerated = true;
                }
                else
                {
                    Trace.WriteLine("Unexpected attribute in Boolean definition.", "SID Parser");
                }
            }

            if (isEnumerated)
            {
                if (_enumerationDescriptors.Contains(enumeration))
                {
                    if (size != 8) // if EnumeratedIntegerDescriptor
                    {
                        return new EnumeratedIntegerDescriptor(size,
                                                      (EnumerationDescriptor) _enumerationDescriptors[enumeration],
                                                      false);
                    }
                    return new EnumeratedIntegerDescriptor((EnumerationDescriptor) _enumerationDescriptors[enumeration]);
                }
                // Hmmmm... the specified Enumeration was not found.
                Trace.WriteLine("Cannot find Enumeration (" + enumeration + ") in SID file.", "SID Parser");
                return null;
            }
            return new BooleanDescriptor(size);
        }

        /// <summary>
        /// Creates a suitable Communication Bit Vector Data Type Descriptor.
        /// </summary>
        /// <param name="dataTypeNode">XML Node containing Bit Vector definition.</param>
        /// <returns>Bit Vector Data Type Descriptor or null if there is an error.</returns>
        private IDataTypeDescriptor ParseBitVector(XmlNode dataTypeNode)
        {
            int size = 0;
            foreach (XmlNode attributeNode in dataTypeNode.Attributes)
            {
                if (attributeNode.Name.Equals("Size"))
                {
                    size = XmlConvert.ToInt32(attributeNode.Value);
                }
                else
                {
                    Trace.WriteLine("Unexpected attribute in Bit Vector definition.", "SID Parser");
                }
            }
            ParameterName[] bitsNames = new ParameterName[size];
            foreach (XmlNode bitNode in dataTypeNode.ChildNodes)
            {
                ParameterName name = null;
                int position = -1;
                foreach (XmlNode attributeNode in bitNode.Attributes)
                {
                    if (attributeNode.Name.Equals("Name"))
                    {
                        name = new ParameterName(attributeNode.Value.Replace(".", ".."));
                    }
                    else if (attributeNode.Name.Equals("Position"))
                    {
                        position = XmlConvert.ToInt32(attributeNode.Value);
                    }
                    else
                    {
                        Trace.WriteLine("Unexpected attribute in Bit Vector Bits definition.", "SID Parser");
                    }
                }
                if (name == null || position == -1)
                {
                    Trace.WriteLine("Missing attribute(s) in Bit Vector Bit definition for " + name + " in SID file.",
                                  "SID Parser");
                }
                else
                {
                    bitsNames[position] = name;
                }
            }
            return new BitVectorDescriptor(size, false, bitsNames);
        }

        /// <summary>
        /// Creates a suitable Communication Array data type descriptor whose sub-data type may
        /// be of any of the CommunicationDataTypes or null if it is not possible.
        /// </summary>
        /// <param name="dataTypeNode">Node to convert.</param>
        /// <param name="expressionDescriptor">Descriptor for array lengths, if any</param>
        /// <param name="nullTerminateMaxLengthStrings">if true, max-length element strings will be null-terminated</param>
        /// <returns>
        /// <para>An Array data type descriptor if conversion was successful.</para>
        /// <para>Otherwise null.</para>
        /// </returns>
        private IDataTypeDescriptor ParseArray(XmlNode dataTypeNode, ExpressionDescriptor expressionDescriptor, bool nullTerminateMaxLengthStrings)
        {
            int size = 0;
            foreach (XmlNode attributeNode in dataTypeNode.Attributes)
            {
                if (attributeNode.Name.Equals("Size"))
                {
                    size = XmlConvert.ToInt32(attributeNode.Value);
                }
                else
                {
                    Trace.WriteLine("Unexpected attribute in Array definition.", "SID Parser");
                }
            }
            return new ArrayDescriptor(new DataTypeParser(_schemaVersion, _enumerationDescriptors).ParseDataType(dataTypeNode.FirstChild, nullTerminateMaxLengthStrings), size, expressionDescriptor);
        }

        /// <summary>
        /// Creates a suitable Communication Multi-Parmeter Array Descriptor.
        /// </summary>
        /// <param name="dataTypeNode">Xml Node containing Multi-Parameter Array definition.</param>
        /// <param name="expression">Expression for array lengths, or null.</param>
        /// <returns>Multi-Parameter Array Descriptor, or null of there is an error.</returns>
        private IDataTypeDescriptor ParseMultiParamArray(XmlNode dataTypeNode, ExpressionDescriptor expression)
        {
            ArrayList multiParamArrayElementDescriptors = new ArrayList();
            for (int childIndex = 0; childIndex < dataTypeNode.ChildNodes.Count; childIndex++)
            {
                XmlNode childNode = dataTypeNode.ChildNodes[childIndex];
                if (childNode.Name.Equals("MultiParamArrayElement"))
                {
                    MultiParamArrayElementDescriptor.Parse(_schemaVersion, childNode, multiParamArrayElementDescriptors);
                }
                else
                {
                    Trace.WriteLine("Unexpected child node in MultiParamArray definition.",
                                  "SID Parser");
                }
            }
            return new MultiParameterArrayDescriptor(multiParamArrayElementDescriptors, expression);
        }
    }
}
