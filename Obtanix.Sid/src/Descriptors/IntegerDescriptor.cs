/*
 * Describes a byte-aligned integer type of 8, 16 or 32 bits, signed or unsigned, and handles
 * values of that type: it checks and formats text, gives default range limits, reads and writes
 * binary streams, and steps or does arithmetic on values. Values travel as TextValue strings,
 * written in invariant culture when produced here and turned into the matching CLR type by the As*
 * method that _size selects. WriteServlinkTypeIdToStream writes a one-byte type id and
 * BuildDescriptor maps it back. State comes from the public constructors, from Json.NET through
 * the opted-in fields and the internal constructor, or from binary serialization through
 * ISerializable.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// Describes an integer that is byte aligned and of a certain size.
    /// </summary>
    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class IntegerDescriptor : ISerializable, INumericDescriptor, IBasicDataTypeDescriptor
    {
        /// <summary>
        /// Created a new descriptor to allow for the parsin of IntegerDescriptors.
        /// Default maximum percentage change for value defaults to 10
        /// </summary>
        /// <param name="size"></param>
        /// <param name="isSigned"></param>
        public IntegerDescriptor(int size, bool isSigned) : this(size, isSigned, SidDocument.DefaultMaximumPercentageChanged)
        {
        }
        /// <summary>
        /// Created a new descriptor to allow for the parsin of IntegerDescriptors.
        /// </summary>
        /// <param name="size"></param>
        /// <param name="isSigned"></param>
        public IntegerDescriptor(int size, bool isSigned, uint maximumPercentageChange)
        {
            // No check is made on size here. Sizes other than 8, 16 and 32 are accepted, and the
            // switches below then return null, write nothing, throw, or fall back to 32-bit types,
            // depending on the member.
            _size = size;
            _isSigned = isSigned;
            _maximumPercentageChange = maximumPercentageChange;
        }


        [JsonProperty("Size")]
        private readonly int _size;

        [JsonProperty("IsSigned")]
        private readonly bool _isSigned;

        /// <summary>
        /// This initializer also gives descriptors created by Json.NET the default when the JSON
        /// has no MaximumPercentageChange.
        /// </summary>
        [JsonProperty("MaximumPercentageChange")]
        private uint _maximumPercentageChange = SidDocument.DefaultMaximumPercentageChanged;

        [JsonConstructor]
        internal IntegerDescriptor()
        { }

        /// <summary>
        /// Initializes an instance of this class from the specified storage.
        /// </summary>
        protected IntegerDescriptor(SerializationInfo info, StreamingContext context)
        {
            // Accepts either the plain keys that GetObjectData writes or keys prefixed with
            // IntegerDescriptor+. If neither size key exists, GetInt32 throws
            // SerializationException.
            if (info.Exists("_size"))
            {
                _size = info.GetInt32("_size");
                _isSigned = info.GetBoolean("_isSigned");
            }
            else
            {
                _size = info.GetInt32("IntegerDescriptor+_size");
                _isSigned = info.GetBoolean("IntegerDescriptor+_isSigned");
            }

            // An absent or zero value becomes the default, so a deserialized instance never holds
            // 0, although the constructors and the setter still allow it.
            if (info.Exists("_maximumPercentageChange"))
            {
                _maximumPercentageChange = info.GetUInt32("_maximumPercentageChange");
            }
            else
            {
                _maximumPercentageChange = SidDocument.DefaultMaximumPercentageChanged;
            }

            if (_maximumPercentageChange == 0)
            {
                _maximumPercentageChange = SidDocument.DefaultMaximumPercentageChanged; // Changes can only be positive, default to 10%
            }
        }


        /// <summary>
        /// Stores this instance's state in the specified storage.
        /// </summary>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Writes the plain keys, which the deserialization constructor checks first.
            info.AddValue("_size", _size);
            info.AddValue("_isSigned", _isSigned);
            info.AddValue("_maximumPercentageChange", _maximumPercentageChange);
        }

        /// <summary>
        /// Gets the size in bits.
        /// </summary>
        public int Size
        {
            get { return _size; }
        }

        /// <summary>
        /// Gets whether this instance is signed or not.
        /// </summary>
        public bool IsSigned
        {
            get { return _isSigned; }
        }

        /// <summary>
        /// Counts whole bytes only: 16 bits gives 2, and a size that is not a multiple of 8 is
        /// truncated, so 12 gives 1.
        /// </summary>
        public int ByteCount
        {
            get { return _size / 8; }
        }

        /// <summary>
        /// Gets the default minimum range limit for this type.
        /// </summary>
        /// <returns></returns>
        public virtual RangeLimitDescriptor DefaultMinimumRangeLimit()
        {
            // For example, signed 16 bits gives -32768 and unsigned 16 bits gives 0; any other
            // size returns null.
            switch (_size)
            {
                case 8:
                    return new RangeLimitDescriptor(true, new TextValue(_isSigned ? ((sbyte)-128).ToString(CultureInfo.InvariantCulture) :
                        ((byte)0).ToString(CultureInfo.InvariantCulture)));
                case 16:
                    return new RangeLimitDescriptor(true, new TextValue(_isSigned ? ((short)-32768).ToString(CultureInfo.InvariantCulture) :
                        ((ushort)0).ToString(CultureInfo.InvariantCulture)));
                case 32:
                    return new RangeLimitDescriptor(true, new TextValue(_isSigned ? int.MinValue.ToString(CultureInfo.InvariantCulture) :
                        ((uint)0).ToString(CultureInfo.InvariantCulture)));
            }
            return null;
        }

        /// <summary>
        /// Gets the default maximum range limit for this type.
        /// </summary>
        /// <returns></returns>
        public virtual RangeLimitDescriptor DefaultMaximumRangeLimit()
        {
            // For example, signed 8 bits gives 127 and unsigned 32 bits gives 4294967295; any
            // other size returns null.
            switch (_size)
            {
                case 8:
                    return new RangeLimitDescriptor(true, new TextValue(_isSigned ? ((sbyte)127).ToString(CultureInfo.InvariantCulture) :
                        ((byte)255).ToString(CultureInfo.InvariantCulture)));
                case 16:
                    return new RangeLimitDescriptor(true, new TextValue(_isSigned ? ((short)32767).ToString(CultureInfo.InvariantCulture) :
                        ((ushort)65535).ToString(CultureInfo.InvariantCulture)));
                case 32:
                    return new RangeLimitDescriptor(true, new TextValue(_isSigned ? int.MaxValue.ToString(CultureInfo.InvariantCulture) :
                        uint.MaxValue.ToString(CultureInfo.InvariantCulture)));
            }
            return null;
        }

        public virtual bool CanParse(TextValue inputValue)
        {
            // Parse the text according the current culture - but pay attention
            // to the differences in value we allow for signed and unsigned integers
            string reString;
            // The text must be an optional sign followed by one or more digits, using the signs of
            // the value's own culture. With the usual + and - signs, signed types accept -42, +7
            // and 007 but reject an empty string, 1,000 and 4.0. Unsigned types allow only the
            // plus sign, so -1 fails. Magnitude is not checked, so 99999 passes for an 8-bit type.
            if (_isSigned)
            {
                reString = "^[" + Regex.Escape(inputValue.CultureInfo.NumberFormat.NegativeSign) +
                    Regex.Escape(inputValue.CultureInfo.NumberFormat.PositiveSign) + "]?\\d+$";
            }
            else
            {
                reString = "^" + Regex.Escape(inputValue.CultureInfo.NumberFormat.PositiveSign) + "?\\d+$";
            }
            Regex re = new Regex(reString, RegexOptions.IgnoreCase);
            return re.IsMatch(inputValue.AsString());
        }

        /// <summary>
        /// Returns true if the string can be used as a valid input - determines if the beginning
        /// portion of a string is valid, but not the complete string
        /// </summary>
        /// <param name="inputValue"></param>
        /// <returns></returns>
        public bool IsPartialInputValid(TextValue inputValue)
        {
            string reString;
            // Same patterns with zero or more digits, so an empty string or a lone sign, as left
            // by a user still typing, also matches.
            if (_isSigned)
            {
                // Negative sign and trailing 0s are also valid
                reString = "^[" + Regex.Escape(inputValue.CultureInfo.NumberFormat.NegativeSign) +
                    Regex.Escape(inputValue.CultureInfo.NumberFormat.PositiveSign) + "]?\\d*$";
            }
            else
            {
                // Trailing 0s are also valid
                reString = "^" + Regex.Escape(inputValue.CultureInfo.NumberFormat.PositiveSign) + "?\\d*$";
            }
            Regex reg = new Regex(reString, RegexOptions.IgnoreCase);
            return reg.IsMatch(inputValue.AsString());
        }

        public virtual string Format(TextValue value, string numberFormat, IFormatProvider provider)
        {
            // A round-trip format is swapped for general first, and the value is then converted to
            // the exact CLR type for this size and formatted with the caller's provider.
            // Conversion and formatting errors are traced and rethrown. An unsupported size
            // reaches the InvalidOperationException at the end without being traced.
            string bestNumberFormat = GetBestNumberFormat(numberFormat);
            try
            {
                switch (_size)
                {
                    case 8:
                        return _isSigned ? value.AsSByte().ToString(bestNumberFormat, provider) :
                            value.AsByte().ToString(bestNumberFormat, provider);
                    case 16:
                        return _isSigned ? value.AsShort().ToString(bestNumberFormat, provider) :
                            value.AsUShort().ToString(bestNumberFormat, provider);
                    case 32:
                        return _isSigned ? value.AsInt().ToString(bestNumberFormat, provider) :
                            value.AsUInt().ToString(bestNumberFormat, provider);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("IntegerDescriptor.Format(): " + ex.ToString());
                throw ex;
            }
            throw new InvalidOperationException();
        }

        /// <summary>
        /// This method converts a round trip format string to a run of the mill, general format
        /// </summary>
        /// <param name="numberFormat"></param>
        /// <returns></returns>
        private string GetBestNumberFormat(string numberFormat)
        {
            // Only the exact lowercase r is replaced; R, null or any other format passes through
            // unchanged.
            return RoundTripFormat.Equals(numberFormat) ? GeneralFormat : numberFormat;
        }

        /// <summary>
        /// True when either bound differs from this type's default, so unsigned 8 bits limited to 0
        /// to 100 counts as constrained, while 0 to 255 does not. It calls Equals on the defaults,
        /// so it needs a size of 8, 16 or 32, where they are not null.
        /// </summary>
        public virtual bool IsRangeConstrained(RangeLimitDescriptor minimum, RangeLimitDescriptor maximum)
        {
            return (!DefaultMinimumRangeLimit().Equals(minimum)) ||
                (!DefaultMaximumRangeLimit().Equals(maximum));
        }

        public virtual void WriteValueToStream(TextValue value, DataStream dataStream)
        {
            // Writes exactly ByteCount bytes through the DataStream method of matching width and
            // sign. A size other than 8, 16 or 32 writes nothing and raises no error.
            switch (_size)
            {
                case 8:
                    if (_isSigned)
                    {
                        dataStream.WriteInt8(value.AsSByte());
                    }
                    else
                    {
                        dataStream.WriteUInt8(value.AsByte());
                    }
                    break;
                case 16:
                    if (_isSigned)
                    {
                        dataStream.WriteInt16(value.AsShort());
                    }
                    else
                    {
                        dataStream.WriteUInt16(value.AsUShort());
                    }
                    break;
                case 32:
                    if (_isSigned)
                    {
                        dataStream.WriteInt32(value.AsInt());
                    }
                    else
                    {
                        dataStream.WriteUInt32(value.AsUInt());
                    }
                    break;
            }
        }

        /// <summary>
        /// One-byte type ids written by WriteServlinkTypeIdToStream and decoded by BuildDescriptor.
        /// Both switches must keep the same pairing of id to size and sign.
        /// </summary>
        private const byte Signed8ServlinkTypeId = 0x82;
        private const byte Unsigned8ServlinkTypeId = 0x02;
        private const byte Signed16ServlinkTypeId = 0x03;
        private const byte Unsigned16ServlinkTypeId = 0x83;
        private const byte Signed32ServlinkTypeId = 0x04;
        private const byte Unsigned32ServlinkTypeId = 0x84;

        public virtual TextValue ReadValueFromStream(DataStream dataStream)
        {
            // The value read is turned into invariant-culture text, the same form the range
            // defaults use. An unsupported size throws before anything is read.
            switch (_size)
            {
                case 8:
                    return new TextValue(_isSigned ? dataStream.ReadInt8().ToString(CultureInfo.InvariantCulture) :
                        dataStream.ReadUInt8().ToString(CultureInfo.InvariantCulture));
                case 16:
                    return new TextValue(_isSigned ? dataStream.ReadInt16().ToString(CultureInfo.InvariantCulture) :
                        dataStream.ReadUInt16().ToString(CultureInfo.InvariantCulture));
                case 32:
                    return new TextValue(_isSigned ? dataStream.ReadInt32().ToString(CultureInfo.InvariantCulture) :
                        dataStream.ReadUInt32().ToString(CultureInfo.InvariantCulture));
            }
            throw new InvalidOperationException();
        }

        public virtual void WriteServlinkTypeIdToStream(DataStream dataStream)
        {
            // Exactly one byte is written for a supported size; other sizes throw, unlike in
            // WriteValueToStream.
            switch (_size)
            {
                case 8:
                    if (_isSigned)
                    {
                        dataStream.WriteUInt8(Signed8ServlinkTypeId);
                    }
                    else
                    {
                        dataStream.WriteUInt8(Unsigned8ServlinkTypeId);
                    }
                    break;
                case 16:
                    if (_isSigned)
                    {
                        dataStream.WriteUInt8(Signed16ServlinkTypeId);
                    }
                    else
                    {
                        dataStream.WriteUInt8(Unsigned16ServlinkTypeId);
                    }
                    break;
                case 32:
                    if (_isSigned)
                    {
                        dataStream.WriteUInt8(Signed32ServlinkTypeId);
                    }
                    else
                    {
                        dataStream.WriteUInt8(Unsigned32ServlinkTypeId);
                    }
                    break;
                default:
                    throw new InvalidOperationException();
            }
        }

        public virtual int Compare(TextValue value1, TextValue value2)
        {
            // Both values are widened to long, so the full range of every supported type compares
            // correctly; for example, 4000000000 against 5 gives a positive result.
            return value1.AsLong().CompareTo(value2.AsLong());
        }

        public virtual string FormatValue(IFormattable value, CultureInfo cultureInfo)
        {
            // Always uses general format with the given culture, whatever the size or sign.
            return value.ToString(GeneralFormat, cultureInfo);
        }

        private static readonly string GeneralFormat = "g";
        private static readonly string RoundTripFormat = "r";

        public TextValue CreateValue(string value)
        {
            // CanParse checks only the form of the text, not its range; a malformed value throws
            // ArgumentException.
            TextValue tvalue = new TextValue(value);
            if (!CanParse(tvalue))
            {
                throw new ArgumentException("Invalid value");
            }
            return tvalue;
        }

        public virtual bool SupportsTextSearch
        {
            get { return false; }
        }

        public virtual Type PrimitiveType
        {
            get
            {
                // Every size other than 8 and 16, not only 32, falls to the 32-bit types here, and
                // likewise in PrimitiveSampleValue and ConvertToPrimitive.
                switch (_size)
                {
                    case 8:
                        return (_isSigned ? typeof(System.SByte) : typeof(System.Byte));
                    case 16:
                        return (_isSigned ? typeof(System.Int16) : typeof(System.UInt16));
                    default:
                        return (_isSigned ? typeof(System.Int32) : typeof(System.UInt32));
                }
            }
        }

        public object PrimitiveSampleValue
        {
            get
            {
                switch (_size)
                {
                    case 8:
                        // Returns a boxed 1 of the exact CLR type for this size and sign, such as
                        // an sbyte for signed 8 bits.
                        return (_isSigned) ? (object)(sbyte)1 : (byte)1;
                    case 16:
                        return (_isSigned) ? (object)(short)1 : (ushort)1;
                    default:
                        return (_isSigned) ? (object)1 : 1u;
                }
            }
        }

        public virtual IConvertible ConvertToPrimitive(TextValue value)
        {
            switch (_size)
            {
                case 8:
                    return (_isSigned) ? (IConvertible)value.AsSByte() : value.AsByte();
                case 16:
                    return (_isSigned) ? (IConvertible)value.AsShort() : value.AsUShort();
                default:
                    return (_isSigned) ? (IConvertible)value.AsInt() : value.AsUInt();
            }
        }

        public string Increment(TextValue value, string numberFormat, CultureInfo cultureInfo, uint incrementPercentage)
        {
            // Signed values outside -10 to 10, and unsigned values above 10, change by a factor;
            // smaller ones step by 1. The factor is the absolute value of 1 plus the percentage
            // over 100, with the 1 taking the sign of the value. With 10 percent, 50 becomes 50 ×
            // 1.1 = 55 and -50 becomes -50 × 0.9 = -45, so both move up. A factor would round away
            // near zero, because 3 × 1.1 = 3.3 rounds back to 3, so those values take the fixed
            // step instead.
            float multiplyValue;
            if (Compare(value, new TextValue("0")) >= 0)
            {
                multiplyValue = 1;
            }
            else
            {
                multiplyValue = -1;
            }
            multiplyValue = Math.Abs(multiplyValue + (Convert.ToSingle(incrementPercentage) / 100.0f)); // add change percent

            if (_isSigned == true)
            {
                if (Compare(value, new TextValue("-10")) < 0 || Compare(value, new TextValue("10")) > 0)
                {
                    return Multiply(value, numberFormat, cultureInfo, new TextValue(multiplyValue.ToString(CultureInfo.InvariantCulture)));
                }
                else
                {
                    return Add(value, numberFormat, cultureInfo, new TextValue("1"));
                }
            }
            else
            {
                if (Compare(value, new TextValue("10")) > 0)
                {
                    return Multiply(value, numberFormat, cultureInfo, new TextValue(multiplyValue.ToString(CultureInfo.InvariantCulture)));
                }
                else
                {
                    return Add(value, numberFormat, cultureInfo, new TextValue("1"));
                }
            }
        }

        public string Decrement(TextValue value, string numberFormat, CultureInfo cultureInfo, uint decrementPercentage)
        {
            // Mirrors Increment with the percentage subtracted. With 10 percent, 50 × 0.9 = 45 and
            // -50 × 1.1 = -55, so both move down, while values within the small band drop by 1.
            // Results are not clamped to the type's range, so unsigned 0 gives -1.
            float multiplyValue;
            if (Compare(value, new TextValue("0")) >= 0)
            {
                multiplyValue = 1;
            }
            else
            {
                multiplyValue = -1;
            }
            multiplyValue = Math.Abs(multiplyValue - (Convert.ToSingle(decrementPercentage) / 100.0f));

            if (_isSigned == true)
            {
                if (Compare(value, new TextValue("-10")) < 0 || Compare(value, new TextValue("10")) > 0)
                {
                    return Multiply(value, numberFormat, cultureInfo, new TextValue(multiplyValue.ToString(CultureInfo.InvariantCulture)));
                }
                else
                {
                    return Subtract(value, numberFormat, cultureInfo, new TextValue("1"));
                }
            }
            else
            {
                if (Compare(value, new TextValue("10")) > 0)
                {
                    return Multiply(value, numberFormat, cultureInfo, new TextValue(multiplyValue.ToString(CultureInfo.InvariantCulture)));
                }
                else
                {
                    return Subtract(value, numberFormat, cultureInfo, new TextValue("1"));
                }
            }
        }

        /// <summary>
        /// The four arithmetic helpers work in double and round with the to-even default of
        /// Math.Round, so 2.5 gives 2 and 3.5 gives 4. The result is then cast to long and
        /// formatted with the caller's format and culture, with no check against this type's range.
        /// </summary>
        public string Add(TextValue value, string numberFormat, CultureInfo cultureInfo, TextValue addValue)
        {
            return ((long)Math.Round(value.AsDouble() + addValue.AsDouble())).ToString(numberFormat, cultureInfo);
        }

        public string Subtract(TextValue value, string numberFormat, CultureInfo cultureInfo, TextValue subtractValue)
        {
            return ((long)Math.Round(value.AsDouble() - subtractValue.AsDouble())).ToString(numberFormat, cultureInfo);
        }

        public string Multiply(TextValue value, string numberFormat, CultureInfo cultureInfo, TextValue multiplyValue)
        {
            return ((long)Math.Round(value.AsDouble() * multiplyValue.AsDouble())).ToString(numberFormat, cultureInfo);
        }

        public string Divide(TextValue value, string numberFormat, CultureInfo cultureInfo, TextValue divideValue)
        {
            return ((long)Math.Round(value.AsDouble() / divideValue.AsDouble())).ToString(numberFormat, cultureInfo);
        }

        /// <summary>
        /// Unlike deserialization, this setter accepts 0.
        /// </summary>
        public uint MaximumPercentageChange
        {
            get { return _maximumPercentageChange; }
            set { _maximumPercentageChange = value; }
        }

        /// <summary>
        /// Equality covers size and sign only, so two descriptors that differ only in
        /// MaximumPercentageChange are equal.
        /// </summary>
        public override bool Equals(object other)
        {
            IntegerDescriptor otherId = other as IntegerDescriptor;
            if (otherId == null)
            {
                return false;
            }
            return (_size == otherId._size) && (_isSigned == otherId._isSigned);
        }

        public override int GetHashCode()
        {
            // A bool hashes to 1 for true and 0 for false, so Int16 hashes to 17 and UInt16 to 16.
            return _size ^ _isSigned.GetHashCode();
        }

        public override string ToString()
        {
            // Produces names such as Int16 or UInt8 from the bit size.
            return (IsSigned) ? "Int" + Size.ToString() : "UInt" + Size.ToString();
        }

        public static IDataTypeDescriptor BuildDescriptor(byte servlinkTypeId)
        {
            // Reverses WriteServlinkTypeIdToStream. Each new descriptor gets the default maximum
            // percentage change, and an unknown id returns null.
            switch (servlinkTypeId)
            {
                case Signed8ServlinkTypeId:
                    return new IntegerDescriptor(8, true);
                case Unsigned8ServlinkTypeId:
                    return new IntegerDescriptor(8, false);
                case Signed16ServlinkTypeId:
                    return new IntegerDescriptor(16, true);
                case Unsigned16ServlinkTypeId:
                    return new IntegerDescriptor(16, false);
                case Signed32ServlinkTypeId:
                    return new IntegerDescriptor(32, true);
                case Unsigned32ServlinkTypeId:
                    return new IntegerDescriptor(32, false);
            }
            return null;
        }
    }
}
