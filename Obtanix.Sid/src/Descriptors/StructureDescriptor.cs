/*
 * Describes a structure data type read from a SID file's Structure element as an ordered list of
 * named fields, each with its own data type descriptor. All value work is handed to those field
 * descriptors in declaration order. The static Parse builds a descriptor from XML and registers it
 * by escaped name. Values are TextValue instances with one element per field: CanParse,
 * WriteValueToStream, ConvertToPrimitive and the initial-value Parse all require the element count
 * to equal the field count, while ReadValueFromStream and ByteCount simply walk the fields. Range,
 * comparison, partial-input and primitive-type members throw NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    [JsonObject(MemberSerialization.OptIn)]
    [Serializable]
    public class StructureDescriptor : ICompoundDataTypeDescriptor, IDataTypeDescriptor, IEquatable<StructureDescriptor>
    {
        /// <summary>
        /// Written as a single byte by WriteServlinkTypeIdToStream; it is the same for every
        /// structure whatever its fields.
        /// </summary>
        const byte ServlinkTypeIdentifier = 68;

        [JsonProperty(PropertyName = "Fields")]
        readonly List<StructureFieldDescriptor> _fields;

        [JsonConstructor]
        public StructureDescriptor()
        {
        }

        /// <summary>
        /// Any exception is caught and only traced, so one bad structure is skipped and the caller
        /// can go on with the rest. This includes a duplicate escaped name, since Dictionary.Add
        /// throws for an existing key; the first definition is kept and the later one is dropped.
        /// </summary>
        public static void Parse(XmlNode structureNode, int schemaVersion,
                                 Dictionary<string, StructureDescriptor> structureDescriptors, IDictionary enumerationDescriptors,
                                 string namePrefix, bool nullTerminateMaxLengthStrings)
        {
            try
            {
                var newStructure = new StructureDescriptor(structureNode, schemaVersion, namePrefix, enumerationDescriptors,
                                                           nullTerminateMaxLengthStrings);
                structureDescriptors.Add(newStructure.Name.EscapedName, newStructure);
            }
            catch (Exception exception)
            {
                Trace.WriteLine("Invalid StructureDescriptor: " + exception.Message);
            }
        }

        /// <summary>
        /// Attributes are read before child elements, so Name is already set when field errors are
        /// reported. Throws FormatException for a missing Name, a repeated field name or no fields
        /// at all.
        /// </summary>
        public StructureDescriptor(XmlNode structureNode, int schemaVersion, string namePrefix,
                                   IDictionary enumerationDescriptors, bool nullTerminateMaxLengthStrings)
        {
            _fields = new List<StructureFieldDescriptor>();

            ParseStructureAttributes(structureNode, namePrefix);
            ParseStructureChildElements(structureNode, schemaVersion, enumerationDescriptors, nullTerminateMaxLengthStrings);
        }

        public StructureDescriptor(ParameterName name, StructureFieldDescriptor[] fields)
        {
            Name = name;
            // The fields are copied into a new list, so later changes to the caller's array are
            // not seen; name may be null.
            _fields = new List<StructureFieldDescriptor>(fields);
        }

        /// <summary>
        /// Builds a nameless structure in which every field has an empty name and empty units. For
        /// example, two types give two fields both named "", and Name stays null.
        /// </summary>
        public StructureDescriptor(IDataTypeDescriptor[] fieldTypes)
            : this(null, Array.ConvertAll(fieldTypes, fieldType => new StructureFieldDescriptor(string.Empty, fieldType, string.Empty)))
        { }

        [JsonProperty(PropertyName = "Name")]
        public ParameterName Name { get; private set; }

        public IList<StructureFieldDescriptor> Fields => _fields;

        /// <summary>
        /// Flattens bit fields for display: a field whose type is BitFieldsDescriptor is replaced
        /// by one field per bit field, in order. For example, [A, B(bit fields X, Y), C] gives [A,
        /// X, Y, C], so the indexes here do not match Fields or value elements. A new list is built
        /// on every access.
        /// </summary>
        public IList<StructureFieldDescriptor> LogicalFields
        {
            get
            {
                List<StructureFieldDescriptor> fields = new List<StructureFieldDescriptor>();
                foreach (StructureFieldDescriptor field in _fields)
                {
                    if (field.DataTypeDescriptor is BitFieldsDescriptor)
                        AddBitFields(((BitFieldsDescriptor)field.DataTypeDescriptor).GetFields(), fields);
                    else
                        fields.Add(field);
                }
                return fields;
            }
        }

        /// <summary>
        /// Each bit field is wrapped with its own name, data type and units.
        /// </summary>
        private void AddBitFields(BitFieldDescriptor[] bitFields, List<StructureFieldDescriptor> structureFields)
        {
            foreach (BitFieldDescriptor bitField in bitFields)
                structureFields.Add(new StructureFieldDescriptor(bitField));
        }

        /// <summary>
        /// Splits on single spaces, so "1  2" yields three tokens, one of them empty, and fails the
        /// count check for a two-field structure. Throws FormatException on a count mismatch or on
        /// a token its field rejects; a null string throws when Split is called.
        /// </summary>
        public TextValue Parse(string initialValue)
        {
            var initialValues = initialValue.Split(' ');
            if (initialValues.Length != _fields.Count)
            {
                throw new FormatException(string.Format("Incorrect number of values in StructureItem ({0}), InitialValue  in SID file.", Name));
            }

            for (int i = 0; i < _fields.Count; i++)
            {
                IDataTypeDescriptor fieldDataType = _fields[i].DataTypeDescriptor;
                // The token is rewritten in the array before it is checked, so CanParse sees the
                // enumeration form and the returned value carries the rewritten tokens.
                initialValues[i] = OptimizeEnumeratedInitialValue(fieldDataType, initialValues[i]);
                var fieldValue = new TextValue(initialValues[i]);
                if (!fieldDataType.CanParse(fieldValue))
                {
                    throw new FormatException(string.Format("Invalid initial value for StructureItem ({0}) in SID file.", Name));
                }
            }

            return new TextValue(initialValues, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only EnumeratedIntegerDescriptor fields are changed, with the token mapped through the
        /// enumeration's GetName; every other type's token is returned as given.
        /// </summary>
        private static string OptimizeEnumeratedInitialValue(IDataTypeDescriptor dataType, string initialValue)
        {
            if (dataType is EnumeratedIntegerDescriptor)
            {
                return ((EnumeratedIntegerDescriptor)dataType).Enumeration.GetName(new TextValue(initialValue));
            }

            return initialValue;
        }

        public RangeLimitDescriptor DefaultMinimumRangeLimit()
        {
            throw new NotSupportedException();
        }

        public RangeLimitDescriptor DefaultMaximumRangeLimit()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns false on a count mismatch, or as soon as a field rejects the element at its own
        /// index.
        /// </summary>
        public bool CanParse(TextValue inputValue)
        {
            if (inputValue.ElementCount != _fields.Count)
                return false;

            for (int x = 0; x < _fields.Count; x++)
            {
                if (!_fields[x].DataTypeDescriptor.CanParse(inputValue[x]))
                    return false;
            }

            return true;
        }

        public bool IsPartialInputValid(TextValue inputValue)
        {
            throw new NotSupportedException();
        }

        public bool IsRangeConstrained(RangeLimitDescriptor minimum, RangeLimitDescriptor maximum)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws ArgumentException on a count mismatch. Each field writes in turn and nothing is
        /// added between fields, so a reader must use the same field list and order.
        /// </summary>
        public void WriteValueToStream(TextValue value, DataStream dataStream)
        {
            if (value.ElementCount != _fields.Count)
                throw new ArgumentException("invalid value");

            for (int x = 0; x < value.ElementCount; x++)
            {
                _fields[x].DataTypeDescriptor.WriteValueToStream(value[x], dataStream);
            }
        }

        /// <summary>
        /// Each field reads its part from the stream in declaration order, so the result has
        /// exactly one element per field.
        /// </summary>
        public TextValue ReadValueFromStream(DataStream dataStream)
        {
            var fieldValues = new List<TextValue>();
            _fields.ForEach((field) =>
            {
                fieldValues.Add(field.DataTypeDescriptor.ReadValueFromStream(dataStream));
            });

            return new TextValue(fieldValues.ToArray());
        }

        public void WriteServlinkTypeIdToStream(DataStream dataStream)
        {
            dataStream.WriteUInt8(ServlinkTypeIdentifier);
        }

        public int Compare(TextValue value1, TextValue value2)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Recomputed on every access as the sum of the field sizes; for example, fields of 2 and 4
        /// bytes give 6.
        /// </summary>
        public int ByteCount
        {
            get
            {
                int size = 0;
                _fields.ForEach(field =>
                    size += field.DataTypeDescriptor.ByteCount);
                return size;
            }
        }

        /// <summary>
        /// Unlike Parse(string), the text is not rewritten for enumerated fields. Validation goes
        /// through CanParse, and ArgumentException is thrown on failure.
        /// </summary>
        public TextValue CreateValue(string value)
        {
            var structValue = TextValue.FromSpaceDelimited(value);
            if (!CanParse(structValue))
                throw new ArgumentException("Invalid value");
            return structValue;
        }

        public bool SupportsTextSearch => true;

        public Type PrimitiveType => throw new NotSupportedException();

        public object PrimitiveSampleValue => throw new NotSupportedException();

        /// <summary>
        /// Every field type must implement IBasicDataTypeDescriptor, or the cast throws
        /// InvalidCastException. The result holds one primitive value per field, in field order.
        /// </summary>
        public IConvertible[] ConvertToPrimitive(TextValue value)
        {
            if (_fields.Count != value.ElementCount)
                throw new ArgumentException("Invalid value.");

            var primitiveValues = new List<IConvertible>();
            for (int x = 0; x < value.ElementCount; x++)
            {
                primitiveValues.Add(((IBasicDataTypeDescriptor)_fields[x].DataTypeDescriptor).ConvertToPrimitive(value[x]));
            }
            return primitiveValues.ToArray();
        }

        public bool Equals(StructureDescriptor other)
        {
            if (other == null)
                return false;
            // The static Equals treats two null names as equal, as happens with structures built
            // from bare types; fields are compared pairwise in order.
            return Equals(Name, other.Name) && _fields.SequenceEqual(other._fields);
        }
        public override bool Equals(object obj) { return Equals(obj as StructureDescriptor); }
        /// <summary>
        /// Folds each field hash into the name hash, with 0 used for a null name. For a name hash h
        /// and fields f1 and f2 the result is (h*31+f1)*31+f2, and a field's hash is its name's
        /// hash.
        /// </summary>
        public override int GetHashCode() { return _fields.Aggregate(Name?.GetHashCode() ?? 0, (hash, field) => hash * 31 + field.GetHashCode()); }

        public TextValue ExtractFieldValue(TextValue value, int fieldIndex)
        {
            // Returns null for a null value.
            return value?[fieldIndex];
        }

        /// <summary>
        /// The element at fieldIndex in value.Elements is replaced, and a new TextValue is built
        /// from that array.
        /// </summary>
        public TextValue InsertFieldValue(TextValue value, TextValue fieldValue, int fieldIndex)
        {
            var elements = value.Elements;
            elements[fieldIndex] = fieldValue;
            return new TextValue(elements);
        }

        /// <summary>
        /// Each '.' in the Name attribute is doubled and the prefix is prepended unchanged; for
        /// example, prefix "P." and value "a.b" give "P.a..b". An unknown attribute is only traced,
        /// and its message shows Name as not yet set if it comes before Name.
        /// </summary>
        private void ParseStructureAttributes(XmlNode structureNode, string namePrefix)
        {
            foreach (XmlNode attribute in structureNode.Attributes)
            {
                if (attribute.Name.Equals("Name"))
                {
                    Name = new ParameterName(namePrefix + attribute.Value.Replace(".", ".."));
                }
                else
                {
                    Trace.WriteLine(string.Format("Unexpected attribute ({0}) in Structure ({1}) in SID file.", attribute.Name, Name), "SID Parser");
                }
            }

            if (Name == null)
            {
                Trace.WriteLine("Missing Name attribute in Structure definition in SID file.", "SID Parser");
                throw new FormatException("Missing Name attribute in Structure definition in SID file.");
            }
        }

        /// <summary>
        /// Only elements named exactly "Field" become fields. Any other child node, including
        /// comment nodes (named "#comment"), is traced and skipped. Field names are compared
        /// case-sensitively, and a repeat throws FormatException.
        /// </summary>
        private void ParseStructureChildElements(XmlNode structureNode, int schemaVersion, IDictionary enumerationDescriptors, bool nullTerminateMaxLengthStrings)
        {
            foreach (XmlNode childElement in structureNode.ChildNodes)
            {
                if (!childElement.Name.Equals("Field"))
                {
                    Trace.WriteLine(string.Format("Unsupported element ({0}) in Structure ({1}) in SID file.", childElement.Name, Name), "SID Parser");
                    continue;
                }

                var newField = new StructureFieldDescriptor(childElement, schemaVersion, enumerationDescriptors, nullTerminateMaxLengthStrings);
                if (_fields.Exists((field) => field.Name.Equals(newField.Name)))
                {
                    throw new FormatException(string.Format("Multiple Fields with same Name ({0}) in Structure ({1}) in SID", newField.Name, Name));
                }

                _fields.Add(newField);
            }

            if (_fields.Count < 1)
            {
                var message = string.Format("Structure ({0}) must have at least one field defined.", Name);
                Trace.WriteLine(message, "SID Parser");
                throw new FormatException(message);
            }
        }
    }
}
