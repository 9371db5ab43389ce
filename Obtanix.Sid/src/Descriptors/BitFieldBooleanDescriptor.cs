/*
 * Treats one bit inside a larger integer value as a boolean. Text checks come from
 * BooleanDescriptor, and all masking and shifting is handed to an embedded one-bit
 * BitFieldIntegerDescriptor at the given position. Reading turns the extracted bit into "True" or
 * "False" text. Writing turns parsed boolean text into "1" or "0" before placing it into the base
 * value. CreateCopy rebuilds the inner descriptor under a new base parameter name, keeping its
 * signedness and position. JSON and binary serialization both carry the inner descriptor.
 */
namespace Obtanix.Sid.Descriptors
{
    using Newtonsoft.Json;
    using System;
    using System.Runtime.Serialization;
    using Obtanix.Utility;

    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class BitFieldBooleanDescriptor : BooleanDescriptor, IBitFieldDataTypeDescriptor
    {
        /// <summary>
        /// Holds the inner descriptor that does every bit operation for this class. Its JSON name
        /// "BitFieldIntegerDescriptor" and binary name "_bitFieldIntegerDescriptor" must stay
        /// stable so that stored data still loads.
        /// </summary>
        [JsonProperty(PropertyName = "BitFieldIntegerDescriptor")]
        private readonly BitFieldIntegerDescriptor _bitFieldIntegerDescriptor;

        [JsonConstructor]
        private BitFieldBooleanDescriptor()
        {
            // for use in Json serialization
        }

        /// <summary>
        /// The base size is 1, which is one of the two sizes BooleanDescriptor accepts. isSigned
        /// only reaches the inner descriptor, and it does not change the boolean text, because
        /// ExtractFieldValue here reads raw bits through GetFieldValue and never sign-extends them.
        /// </summary>
        public BitFieldBooleanDescriptor(bool isSigned, ParameterName baseParameterName, int position) :
            base(1)
        {
            _bitFieldIntegerDescriptor = new BitFieldIntegerDescriptor(1, isSigned, baseParameterName, position);
        }

        private BitFieldBooleanDescriptor(BitFieldBooleanDescriptor bitFieldBooleanDescriptor, ParameterName baseParameterName) :
            base(1)
        {
            _bitFieldIntegerDescriptor =
                new BitFieldIntegerDescriptor(bitFieldBooleanDescriptor._bitFieldIntegerDescriptor, baseParameterName);
        }

        public IBitFieldDataTypeDescriptor CreateCopy(ParameterName baseParameterName)
        {
            return new BitFieldBooleanDescriptor(this, baseParameterName);
        }

        #region Backwards compatibility for serialization in old builds
        protected BitFieldBooleanDescriptor(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
            // A stream without the nested entry carries the bit-field settings as separate
            // "_size", "_isSigned", "_bitVectorName" and "_bitPosition" entries, and this branch
            // builds the inner descriptor from them.
            if (info.Exists("_bitFieldIntegerDescriptor"))
            {
                _bitFieldIntegerDescriptor =
                    (BitFieldIntegerDescriptor)info.GetValue("_bitFieldIntegerDescriptor", typeof(BitFieldIntegerDescriptor));
            }
            else
            {
                _bitFieldIntegerDescriptor = new BitFieldIntegerDescriptor(
                    info.GetInt32("_size"),
                    info.GetBoolean("_isSigned"),
                    (ParameterName)info.GetValue("_bitVectorName", typeof(ParameterName)),
                    info.GetInt32("_bitPosition"));
            }
        }
        #endregion

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Only the nested form is written, so streams produced here are always read back
            // through the first branch of the serialization constructor.
            info.AddValue("_bitFieldIntegerDescriptor", _bitFieldIntegerDescriptor);
        }

        public int Position
        {
            get { return _bitFieldIntegerDescriptor.Position; }
        }

        public string ExtractFieldValue(TextValue baseValue)
        {
            // Any non-zero bit gives "True". For example, with base 12 (binary 1100) and position
            // 2, the mask is 4, 12 & 4 = 4, and shifting right by 2 gives 1, so the result is
            // "True".
            return Convert.ToBoolean(_bitFieldIntegerDescriptor.GetFieldValue(baseValue)).ToString();
        }

        public TextValue InsertFieldValue(TextValue fieldValue, TextValue baseValue)
        {
            // bool.Parse accepts only true/false words in any case, so "1" or "0" input throws
            // FormatException here, even though BooleanDescriptor.CanParse accepts those digits.
            return _bitFieldIntegerDescriptor.InsertFieldValue(bool.Parse(fieldValue.AsString()) ? new TextValue("1") : new TextValue("0"), baseValue);
        }

        public ParameterName BaseParameterName
        {
            get { return _bitFieldIntegerDescriptor.BaseParameterName; }
        }

        public bool IsValidValue(TextValue inputValue)
        {
            // This is an exact, case-sensitive match against "True" and "False", so "true" or "1"
            // is rejected here.
            return inputValue.AsString().Equals(Boolean.TrueString) || inputValue.AsString().Equals(Boolean.FalseString);
        }

        public bool IsValidPartialValue(TextValue inputValue)
        {
            throw new NotImplementedException("partial boolean values not expected");
        }

        /// <summary>
        /// Range limits are ignored for booleans, and only the text check applies.
        /// </summary>
        public bool IsValidValue(TextValue inputValue, RangeLimitDescriptor minimumValue, RangeLimitDescriptor maximumValue)
        {
            return IsValidValue(inputValue);
        }

        public uint GetFieldValue(TextValue baseValue)
        {
            return _bitFieldIntegerDescriptor.GetFieldValue(baseValue);
        }

        public TextValue PutFieldValue(uint fieldValue, TextValue baseValue, int position)
        {
            return _bitFieldIntegerDescriptor.PutFieldValue(fieldValue, baseValue, position);
        }

        public override bool Equals(object other)
        {
            var bitFieldBooleanDescriptor = other as BitFieldBooleanDescriptor;
            if (null == bitFieldBooleanDescriptor) return false;

            // Instances are compared only by their inner descriptors. The base boolean size is not
            // compared, and GetHashCode uses the same inner descriptor so the two stay consistent.
            return Equals(_bitFieldIntegerDescriptor, bitFieldBooleanDescriptor._bitFieldIntegerDescriptor);
        }

        public override int GetHashCode()
        {
            return _bitFieldIntegerDescriptor.GetHashCode();
        }
    }
}
