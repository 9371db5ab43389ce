/*
 * Describes an integer data type whose value packs several named bit fields. It is parsed from a
 * SID XML data-type node whose attributes give the total Size and signedness and whose children
 * each define one field. It converts between the packed integer and the separate field values.
 * GetValue packs consecutive parts of a multi-part value, CreateValue packs values supplied per
 * field parameter, and CreateParameterDescriptors turns each field into its own parameter. Fields
 * keep their document order, and that order decides which part of the value each field reads in
 * GetValue.
 */
namespace Obtanix.Sid.Descriptors
{
    using Newtonsoft.Json;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Xml;

    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class BitFieldsDescriptor : IntegerDescriptor
    {
        [JsonProperty(PropertyName = "BitFieldDescriptors")]
        private List<BitFieldDescriptor> _bitFieldDescriptors;

        /// <summary>
        /// Size starts at 0, so it must be given, and IsSigned defaults to true. Unknown attributes
        /// are only traced.
        /// </summary>
        public static BitFieldsDescriptor Parse(XmlNode dataTypeNode, IDictionary enumerationDescriptors)
        {
            var size = 0;
            var isSigned = true;

            foreach (XmlNode attribute in dataTypeNode.Attributes)
            {
                if (attribute.Name.Equals("Size"))
                {
                    size = XmlConvert.ToInt32(attribute.Value);
                }
                else if (attribute.Name.Equals("IsSigned"))
                {
                    isSigned = bool.Parse(attribute.Value);
                }
                else
                {
                    Trace.WriteLine("Unexpected attribute in BitField definition.", "SID Parser");
                }
            }

            // A missing, zero or negative Size is rejected before any field is parsed.
            if (0 >= size) throw new XmlException("Unsupported BitField size");

            return new BitFieldsDescriptor(size, isSigned, dataTypeNode.ChildNodes, enumerationDescriptors);
        }

        [JsonConstructor]
        private BitFieldsDescriptor()
        {
            // for use in Json serialization
        }

        private BitFieldsDescriptor(int size, bool isSigned, XmlNodeList fieldNodes, IDictionary enumerationDescriptors) :
            base(size, isSigned)
        {
            _bitFieldDescriptors = new List<BitFieldDescriptor>();

            foreach (XmlNode fieldNode in fieldNodes)
            {
                // Every child node is parsed as a field whatever its element name, so each one
                // needs Name and Position attributes. The container's signedness is passed on for
                // one-bit boolean fields.
                _bitFieldDescriptors.Add(new BitFieldDescriptor(fieldNode, enumerationDescriptors, isSigned));
            }
        }

        #region Backwards compatibility for serialization in old builds
        protected BitFieldsDescriptor(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
            _bitFieldDescriptors =
                (List<BitFieldDescriptor>)info.GetValue("_bitFieldDescriptors", typeof(List<BitFieldDescriptor>));
        }
        #endregion

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("_bitFieldDescriptors", _bitFieldDescriptors);
        }

        public int FieldsCount
        {
            get { return _bitFieldDescriptors.Count; }
        }

        public BitFieldDescriptor[] GetFields()
        {
            // A new array is returned on each call, but the field objects in it are shared.
            return _bitFieldDescriptors.ToArray();
        }

        public TextValue GetValue(TextValue value, int valueIndex)
        {
            // Packing starts from zero, so bits not covered by any field end up zero. Field idx
            // takes part valueIndex + idx, so with valueIndex 3 and three fields, parts 3, 4 and 5
            // are packed.
            var bitFieldValues = new TextValue("0");
            for (var idx = 0; idx < _bitFieldDescriptors.Count; idx++)
                bitFieldValues = _bitFieldDescriptors[idx].DataTypeDescriptor.InsertFieldValue(value[valueIndex + idx], bitFieldValues);
            return bitFieldValues;
        }

        public TextValue CreateValue(IDictionary<ParameterDescriptor, TextValue> bitFieldDescriptorsWithFieldValues, TextValue initialValue)
        {
            // Starting from the initial value keeps the bits of fields that are not supplied.
            // Without an initial value, every field must be supplied or ArgumentException is
            // thrown.
            var value = initialValue ?? new TextValue("0");
            foreach (var bitFieldDescriptor in _bitFieldDescriptors)
            {
                // Parameters are matched to fields through the "prefix-name" form produced by
                // BitFieldDescriptor.CreateParameterDescriptor, and the first key ending in "-"
                // plus the field name wins.
                var bitFieldParameterDescriptor =
                    bitFieldDescriptorsWithFieldValues.Keys.FirstOrDefault(fieldDescriptor =>
                        fieldDescriptor.Name.ToString().EndsWith("-" + bitFieldDescriptor.Name));
                if (null == bitFieldParameterDescriptor)
                {
                    if (null != initialValue) continue;
                    throw new ArgumentException("Invalid value");
                }
                var bitFieldValue = bitFieldDescriptorsWithFieldValues[bitFieldParameterDescriptor];
                // One invalid field value aborts the whole build with ArgumentException, and no
                // partially packed value is returned.
                if (!bitFieldDescriptor.DataTypeDescriptor.CanParse(bitFieldValue)) throw new ArgumentException("Invalid value");
                value = bitFieldDescriptor.DataTypeDescriptor.InsertFieldValue(bitFieldValue, value);
            }
            return value;
        }

        public void CreateParameterDescriptors(string namePrefix, AccessType access, bool isHidden, TextValue baseInitialValue,
            int readSecurityLevel, int writeSecurityLevel,
            uint nonVolatileGroupNumber, List<ParameterDescriptor> parameterDescriptors)
        {
            // One parameter per field is appended to the caller's list, in field order.
            foreach (var bitFieldDescriptor in _bitFieldDescriptors)
            {
                parameterDescriptors.Add(bitFieldDescriptor.CreateParameterDescriptor(namePrefix, access, isHidden, baseInitialValue,
                        readSecurityLevel, writeSecurityLevel, nonVolatileGroupNumber));
            }
        }
    }
}
