/*
 * Describes an array parameter in which each element has its own element descriptor, kept in an
 * untyped list and serialized both through JSON and through the ISerializable constructor and
 * GetObjectData pair. Size and the device data type are both taken from that list. The base
 * class's expression handling maps each element's initial value and the range limits back through
 * the expression into the device data type.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class MultiParameterArrayDescriptor : BaseArrayDescriptor
    {
        /// <summary>
        /// Holds the element descriptors in order, one per array element; Size and DeviceDataType
        /// both read this list, so it must be set before either is used.
        /// </summary>
        [JsonProperty(PropertyName = "ElementDescriptors")] 
        private ArrayList _elementDescriptors;

        public MultiParameterArrayDescriptor(ArrayList elementDescriptors, ExpressionDescriptor expression = null)
            : base(expression, false)
        {
            _elementDescriptors = elementDescriptors;
        }

        [JsonConstructor]
        public MultiParameterArrayDescriptor()
        {
        }

        protected MultiParameterArrayDescriptor(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _elementDescriptors = (ArrayList) info.GetValue("_elementDescriptors", typeof(ArrayList));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("_elementDescriptors", _elementDescriptors);
        }

        [Browsable(false)]
        public ArrayList ElementDescriptors
        {
            get { return _elementDescriptors; }
            set { _elementDescriptors = value; }
        }

        [Browsable(false)]
        public override int Size
        {
            get { return _elementDescriptors.Count; }
        }

        public override IDataTypeDescriptor DeviceDataType
        {
            get
            {
                // The first element's data type stands for the whole array, so the list must hold
                // at least one element, and that element must be a
                // MultiParamArrayElementDescriptor or the cast throws.
                return ((MultiParamArrayElementDescriptor) _elementDescriptors[0]).DataType;
            }
        }

        /// <summary>
        /// Equal only when the other object is this type, the element lists have the same length
        /// and match element by element in order, and the base expressions are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as MultiParameterArrayDescriptor;
            if(other == null || _elementDescriptors.Count != other._elementDescriptors.Count) return false;
            for (int i = 0; i < _elementDescriptors.Count; i++)
            {
                if(!_elementDescriptors[i].Equals(other._elementDescriptors[i])) return false;
            }
            return IsEqualExpression(other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// A null array value gives null for every index. Without an expression the element text is
        /// returned as stored; with one, the element text is inverse-evaluated in the array value's
        /// own culture into the device data type.
        /// </summary>
        public TextValue ElementInitialValue(TextValue arrayInitialValue, int index)
        {
            if (arrayInitialValue == null) return null;
            if (!HasExpression) return arrayInitialValue[index];
            return InverseEvaluateExpression(arrayInitialValue[index], arrayInitialValue.CultureInfo, DeviceDataType);
        }

        public RangeLimitDescriptor ElementRangeLimit(RangeLimitDescriptor arrayRangeLimit)
        {
            if (!HasExpression) return arrayRangeLimit;
            // Keeps the inclusive flag and replaces only the constant, inverse-evaluated in the
            // invariant culture into the device data type.
            return new RangeLimitDescriptor(arrayRangeLimit.Inclusive, InverseEvaluateExpression(arrayRangeLimit.ConstantValue, CultureInfo.InvariantCulture, DeviceDataType));
        }

    }
}
