/*
 * Describes a parameter that addresses one field of a structure-typed parameter. Its name is the
 * base parameter's escaped name, a dot and the field name, and its data type, limits, expression,
 * units and description are taken from the field. The base name and field index are kept through
 * both JSON and ISerializable. Compare reports a DataType change when a parameter of the same name
 * is not a field parameter or has a different index, then runs the base comparison.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    [JsonObject(MemberSerialization.OptIn)]
    [Serializable]
    public class StructureFieldParameterDescriptor : ParameterDescriptor, ISerializable
    {
        [JsonProperty(PropertyName = "BaseParameterName")]
        ParameterName _baseParameterName;

        [JsonProperty(PropertyName = "FieldIndex")]
        int _fieldIndex;

        [JsonConstructor]
        public StructureFieldParameterDescriptor()
        {
        }

        /// <summary>
        /// For example, base escaped name "Motor" and field "Speed" give the parameter name
        /// "Motor.Speed". The field's limits may be null.
        /// </summary>
        public StructureFieldParameterDescriptor(CommunicationProperties communicationProperties, AccessType access,
                                                 bool isHidden, TextValue initialValue, StructureFieldDescriptor field,
                                                 ParameterName baseParameterName, int index)
            : base(string.Concat(baseParameterName.EscapedName, ".", field.Name), communicationProperties, null, access, isHidden,
                   field.DataTypeDescriptor, 0, 0, initialValue, field.Minimum, field.Maximum, field.ExpressionDescriptor,
                   field.Units, field.Description, 0)
        {
            _baseParameterName = baseParameterName;
            _fieldIndex = index;
        }

        protected StructureFieldParameterDescriptor(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The keys read here must match those written by GetObjectData; the base class
            // restores its own data first.
            _baseParameterName = (ParameterName)info.GetValue("_baseParameterName", typeof(ParameterName));
            _fieldIndex = info.GetInt32("_fieldIndex");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("_baseParameterName", _baseParameterName);
            info.AddValue("_fieldIndex", _fieldIndex);
        }

        public int Index => _fieldIndex;

        /// <summary>
        /// A parameter with a different name produces no report at all. With a matching name, the
        /// DataType change may be reported in addition to whatever the base comparison reports.
        /// </summary>
        public override void Compare(ParameterDescriptor otherDescriptor, ISidDifferencesCallback sidDifferencesCallback)
        {
            var other = otherDescriptor as StructureFieldParameterDescriptor;

            if (Equals(Name, otherDescriptor.Name))
            {
                if (other == null || Index != other.Index)
                    sidDifferencesCallback.ParameterChanged(this, otherDescriptor, new List<ParameterDifferenceType> { ParameterDifferenceType.DataType });

                base.Compare(otherDescriptor, sidDifferencesCallback);
            }
        }

        public ParameterName BaseParameterName => _baseParameterName;

        /// <summary>
        /// Always true for every instance of this type.
        /// </summary>
        public bool IsDerived => true;
    }
}
