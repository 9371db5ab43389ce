/*
 * Reads and writes an integer stored in Size bits starting at Position inside a base value held as
 * text, and records the base parameter's name. GetFieldValue and PutFieldValue do the masking and
 * shifting with a mask built from Size and the stored position. ExtractFieldValue and
 * InsertFieldValue wrap those two with sign extension and truncation to the field width. The
 * boolean and enumerated field descriptors embed an instance and hand their bit work to it. Input
 * is checked as text with culture-aware regular expressions, and a separate method checks numeric
 * ranges.
 */
namespace Obtanix.Sid.Descriptors
{
    using Newtonsoft.Json;
    using System;
    using System.Globalization;
    using System.Runtime.Serialization;
    using System.Text.RegularExpressions;
    using Obtanix.Utility;

    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class BitFieldIntegerDescriptor : IntegerDescriptor, IBitFieldDataTypeDescriptor
    {
        [JsonProperty(PropertyName = "BaseParameterName")]
        private readonly ParameterName _baseParameterName;
        [JsonProperty(PropertyName = "Position")]
        private readonly int _position;

        public BitFieldIntegerDescriptor(int size, bool isSigned, ParameterName baseParameterName, int position) :
            base(size, isSigned)
        {
            _baseParameterName = baseParameterName;
            _position = position;
        }

        /// <summary>
        /// The copy keeps size, signedness and position, and replaces only the base parameter name.
        /// </summary>
        internal BitFieldIntegerDescriptor(BitFieldIntegerDescriptor bitFieldIntegerDescriptor, ParameterName baseParameterName) :
            base(bitFieldIntegerDescriptor.Size, bitFieldIntegerDescriptor.IsSigned)
        {
            _baseParameterName = baseParameterName;
            _position = bitFieldIntegerDescriptor.Position;
        }

        public IBitFieldDataTypeDescriptor CreateCopy(ParameterName baseParameterName)
        {
            return new BitFieldIntegerDescriptor(this, baseParameterName);
        }

        #region Backwards compatibility for serialization in old builds
        protected BitFieldIntegerDescriptor(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
            _baseParameterName = (ParameterName)info.GetValue("_baseParameterName", typeof(ParameterName));
            _position = info.GetInt32("_position");
        }
        #endregion

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("_baseParameterName", _baseParameterName);
            info.AddValue("_position", _position);
        }

        public string ExtractFieldValue(TextValue baseValue)
        {
            var fieldValue = GetFieldValue(baseValue);
            if (IsSigned)
            {
                // This step sign-extends the field. For example, with Size 4 and bits 1110 (14),
                // shifting left by 28 moves bit 3 into the sign bit, and the arithmetic shift
                // right by 28 gives -2.
                var signedFieldValue = (int)fieldValue << (32 - Size);
                signedFieldValue = signedFieldValue >> (32 - Size);
                return signedFieldValue.ToString();
            }
            return fieldValue.ToString();
        }

        public TextValue InsertFieldValue(TextValue fieldValue, TextValue baseValue)
        {
            // (2 ^ Size) -1
            var fieldMask = (1U << Size) - 1;
            // The value is cut to Size bits before it is placed. For example, -1 in a 4-bit field
            // becomes 1111 (15).
            return PutFieldValue(fieldMask & (uint)fieldValue.AsLong(), baseValue, _position);
        }

        public ParameterName BaseParameterName
        {
            get { return _baseParameterName; }
        }

        public bool IsValidValue(TextValue inputValue)
        {
            // The whole text must be one optional sign character from the culture followed by
            // digits. For example, "-12" passes and "1.5" fails. Neither the field width nor the
            // range is checked here.
            return
                Regex.IsMatch(
                    inputValue.AsString(),
                    RegularExpression(inputValue.CultureInfo.NumberFormat),
                    RegexOptions.IgnoreCase);
        }

        public bool IsValidPartialValue(TextValue inputValue)
        {
            // The digits are optional here, so "" or a lone sign passes while input is still being
            // typed.
            return
                Regex.IsMatch(
                    inputValue.AsString(),
                    PartialInputRegularExpression(inputValue.CultureInfo.NumberFormat),
                    RegexOptions.IgnoreCase);
        }

        public override string Format(TextValue value, string format, IFormatProvider provider)
        {
            return value.AsString();
        }

        public bool IsValidValue(TextValue inputValue, RangeLimitDescriptor minimumValue, RangeLimitDescriptor maximumValue)
        {
            // Any failure, such as a null limit or unparseable text, gives false. An exclusive
            // limit moves inward by one, so an exclusive minimum of 0 means 1 is the lowest
            // accepted value.
            try
            {
                var minLong = minimumValue.ConstantValue.AsLong();
                var maxLong = maximumValue.ConstantValue.AsLong();
                var valueLong = inputValue.AsLong();

                var min = (minimumValue.Inclusive ? minLong : minLong + 1);
                var max = (maximumValue.Inclusive ? maxLong : maxLong - 1);

                return min <= valueLong && valueLong <= max;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override bool IsRangeConstrained(RangeLimitDescriptor minimum, RangeLimitDescriptor maximum)
        {
            return false;
        }

        public int Position
        {
            get { return _position; }
        }

        public uint GetFieldValue(TextValue baseValue)
        {
            // For example, with base 180 (binary 10110100), Size 3 and position 2, the mask is 28,
            // 180 & 28 = 20, and shifting right by 2 gives 5.
            return (uint)(baseValue.AsLong() & CreateMask()) >> _position;
        }

        public TextValue PutFieldValue(uint fieldValue, TextValue baseValue, int position)
        {
            // The field's bits are cleared in the base's low 32 bits, the value is shifted in, and
            // the result is written as invariant decimal text. Continuing the example, base 180
            // with 2 at position 2 gives 180 & ~28 = 160, and 160 | 8 = 168. The shift uses the
            // position argument, while the cleared bits come from the stored position.
            return new TextValue(((fieldValue << position) | ((~CreateMask()) & (uint)baseValue.AsLong())).ToString("D", CultureInfo.InvariantCulture));
        }

        private uint CreateMask()
        {
            // (2 ^ Size) - 1 << position
            return ((1U << Size) - 1) << _position;
        }

        /// <summary>
        /// The culture's negative and positive sign strings become a character class, and the "?"
        /// after it allows at most one sign character.
        /// </summary>
        private static string RegularExpression(NumberFormatInfo numberFormatInfo)
        {
            return
                @"^[" +
                Regex.Escape(numberFormatInfo.NegativeSign) +
                Regex.Escape(numberFormatInfo.PositiveSign) +
                @"]?([0-9]+)$";
        }

        private static string PartialInputRegularExpression(NumberFormatInfo numberFormatInfo)
        {
            return
                @"^[" +
                Regex.Escape(numberFormatInfo.NegativeSign) +
                Regex.Escape(numberFormatInfo.PositiveSign) +
                @"]?([0-9]*)$";
        }
    }
}
