/*
 * Stores an enumerated integer in a slice of a larger integer value. Enumeration names and input
 * checks come from EnumeratedIntegerDescriptor, and masking is handed to an embedded
 * BitFieldIntegerDescriptor with the same size and signedness. Extraction maps the raw bits to an
 * enumeration name in the base value's culture. Insertion maps a name back to its number and
 * writes it at the stored position. Values are already name text, so Format returns them unchanged
 * and range constraints never apply.
 */
namespace Obtanix.Sid.Descriptors
{
    using Newtonsoft.Json;
    using System;
    using System.Runtime.Serialization;
    using Obtanix.Utility;

    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class BitFieldEnumeratedIntegerDescriptor : EnumeratedIntegerDescriptor, IBitFieldDataTypeDescriptor
    {
        [JsonProperty(PropertyName = "BitFieldIntegerDescriptor")]
        private readonly BitFieldIntegerDescriptor _bitFieldIntegerDescriptor;

        [JsonConstructor]
        private BitFieldEnumeratedIntegerDescriptor()
        {
            // for use in Json serialization
        }

        /// <summary>
        /// The enumerated base and the inner bit-field descriptor receive the same size and
        /// signedness.
        /// </summary>
        public BitFieldEnumeratedIntegerDescriptor(int size, bool isSigned, ParameterName baseParameterName, EnumerationDescriptor enumeration, int position) :
            base(size, enumeration, isSigned)
        {
            _bitFieldIntegerDescriptor = new BitFieldIntegerDescriptor(size, isSigned, baseParameterName, position);
        }

        private BitFieldEnumeratedIntegerDescriptor(
            BitFieldEnumeratedIntegerDescriptor bitFieldEnumeratedIntegerDescriptor,
            ParameterName baseParameterName) :
            base(bitFieldEnumeratedIntegerDescriptor.Size, bitFieldEnumeratedIntegerDescriptor.Enumeration, bitFieldEnumeratedIntegerDescriptor.IsSigned)
        {
            _bitFieldIntegerDescriptor =
                new BitFieldIntegerDescriptor(
                    bitFieldEnumeratedIntegerDescriptor._bitFieldIntegerDescriptor,
                    baseParameterName);
        }

        public IBitFieldDataTypeDescriptor CreateCopy(ParameterName baseParameterName)
        {
            return new BitFieldEnumeratedIntegerDescriptor(this, baseParameterName);
        }

        #region Backwards compatibility for serialization in old builds
        /// <summary>
        /// Unlike the boolean field, there is no fallback form here. A stream lacking
        /// "_bitFieldIntegerDescriptor" makes GetValue throw SerializationException.
        /// </summary>
        protected BitFieldEnumeratedIntegerDescriptor(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
            _bitFieldIntegerDescriptor =
                    (BitFieldIntegerDescriptor)info.GetValue("_bitFieldIntegerDescriptor", typeof(BitFieldIntegerDescriptor));
        }
        #endregion

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("_bitFieldIntegerDescriptor", _bitFieldIntegerDescriptor);
        }

        public string ExtractFieldValue(TextValue baseValue)
        {
            // The lookup uses raw unsigned bits with no sign extension, so a 2-bit field holding
            // binary 11 looks up value 3.
            return Enumeration.GetName((int)_bitFieldIntegerDescriptor.GetFieldValue(baseValue), baseValue.CultureInfo);
        }

        public TextValue InsertFieldValue(TextValue fieldValue, TextValue baseValue)
        {
            // The enumeration number is cast to uint and shifted without being cut to Size bits.
            // The bits cleared in the base still come from the inner descriptor's mask.
            return _bitFieldIntegerDescriptor.PutFieldValue((uint)Enumeration.GetValue(fieldValue), baseValue, _bitFieldIntegerDescriptor.Position);
        }

        public ParameterName BaseParameterName
        {
            get { return _bitFieldIntegerDescriptor.BaseParameterName; }
        }

        public bool IsValidValue(TextValue inputValue)
        {
            return CanParse(inputValue);
        }

        public bool IsValidPartialValue(TextValue inputValue)
        {
            return IsPartialInputValid(inputValue);
        }

        /// <summary>
        /// The value is already an enumeration name, so no numeric formatting is applied.
        /// </summary>
        public override string Format(TextValue value, string format, IFormatProvider provider)
        {
            return value.AsString();
        }

        public override bool IsRangeConstrained(RangeLimitDescriptor minimum, RangeLimitDescriptor maximum)
        {
            return false;
        }
    }
}
