/*
 * Describes a timer value stored as an unsigned integer of Size bits that counts Resolution
 * increments per second. The size and resolution come from a Timer element's Size and Resolution
 * attributes or are given directly. Values pass through DataStream as time spans scaled by the
 * resolution. The size picks the primitive type and the default zero-to-maximum range.
 * BuildDescriptor maps the type ID written by WriteServlinkTypeIdToStream back to a fixed
 * descriptor.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using Newtonsoft.Json;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// Defines a time duration numeric value. Typically represents a timer with a given resolution.
    /// </summary>
    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class TimerDescriptor : IBasicDataTypeDescriptor
    {
        private const byte TimerServlinkTypeId = 0x42;
        [JsonProperty(PropertyName = "Size")]
        private readonly int _size;
        [JsonProperty(PropertyName = "ResolutionPerSec")]
        private readonly float _resSec = 1;  // Increments per second, 1 second default for legacy SID files

        [JsonConstructor]
        public TimerDescriptor() {}

        /// <summary>
        /// Unknown attributes are only traced. A missing Size leaves it 0, which has no default
        /// range limits and maps to uint. XmlConvert throws FormatException on an unreadable
        /// number.
        /// </summary>
        public TimerDescriptor(XmlNode timerNode)
        {
            foreach (XmlNode attr in timerNode.Attributes)
            {
                if (attr.Name.Equals("Size"))
                {
                    _size = XmlConvert.ToInt32(attr.Value);
                }
                else if (attr.Name.Equals("Resolution"))
                {
                    _resSec = XmlConvert.ToSingle(attr.Value);
                }
                else
                {
                    Trace.WriteLine(@"Unexpected attribute in Timer definition.", "SID Parser");
                }
            }
        }

        public TimerDescriptor(int size, float resolutionSeconds)
        {
            _size = size;
            _resSec = resolutionSeconds;
        }

        /// <summary>
        /// Amount of storage.
        /// </summary>
        public int Size { get { return _size; } }

        /// <summary>
        /// Integer division of the bit count: 32 gives 4 and 16 gives 2.
        /// </summary>
        public int ByteCount { get { return Size / 8; } }
        
        /// <summary>
        /// Increments per second.
        /// </summary>
        public float Resolution { get { return _resSec; } }

        /// <summary>
        /// Defaults exist only for sizes 8, 16 and 32; any other size returns null.
        /// </summary>
        public RangeLimitDescriptor DefaultMinimumRangeLimit()
        {
            switch (_size)
            {
                case 8:
                    return new RangeLimitDescriptor(true, new TextValue(((byte)0).ToString()));
                case 16:
                    return new RangeLimitDescriptor(true, new TextValue(((ushort)0).ToString()));
                case 32:
                    return new RangeLimitDescriptor(true, new TextValue(((uint)0).ToString()));
                default:
                    return null;
            }
        }

        /// <summary>
        /// The limit is the unsigned maximum for the size, for example 65535 for size 16.
        /// </summary>
        public RangeLimitDescriptor DefaultMaximumRangeLimit()
        {
            switch (_size)
            {
                case 8:
                    return new RangeLimitDescriptor(true, new TextValue(byte.MaxValue.ToString()));
                case 16:
                    return new RangeLimitDescriptor(true, new TextValue(ushort.MaxValue.ToString()));
                case 32:
                    return new RangeLimitDescriptor(true, new TextValue(uint.MaxValue.ToString()));
                default:
                    return null;
            }
        }

        public bool CanParse(TextValue inputValue)
        {
            // Accepts only digit strings with an optional culture positive sign. Under the
            // invariant culture "+42" and "42" pass, while "-3", "4.5" and "1:30" fail.
            string pattern = @"^" + Regex.Escape(inputValue.CultureInfo.NumberFormat.PositiveSign) + @"?\d+$";

            return Regex.IsMatch(inputValue.AsString(), pattern);
        }

        public bool IsPartialInputValid(TextValue inputValue)
        {
            throw new NotImplementedException();
        }

        public string Format(TextValue value, string numberFormat, IFormatProvider provider)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reports a constraint when either limit differs from the size's default; for sizes
        /// without defaults, any non-null limit counts.
        /// </summary>
        public bool IsRangeConstrained(RangeLimitDescriptor minimum, RangeLimitDescriptor maximum)
        {
            return  !Equals(DefaultMinimumRangeLimit(), minimum) ||
                    !Equals(DefaultMaximumRangeLimit(), maximum);
        }

        public void WriteValueToStream(TextValue value, DataStream dataStream)
        {
            // The text is turned into a TimeSpan first, and the stream scales it by the
            // resolution.
            dataStream.WriteTimer(value.AsTimeSpan(), _resSec);
        }

        public TextValue ReadValueFromStream(DataStream dataStream)
        {
            return TextValue.FromSpaceDelimited(dataStream.ReadTimer(_resSec).ToString());
        }

        public void WriteServlinkTypeIdToStream(DataStream dataStream)
        {
            dataStream.WriteUInt8(TimerServlinkTypeId);
        }

        public int Compare(TextValue value1, TextValue value2)
        {
            throw new NotImplementedException();
        }

        public string FormatValue(object value, CultureInfo cultureInfo)
        {
            throw new NotImplementedException();
        }

        public TextValue CreateValue(string value)
        {
            TextValue binaryValue = new TextValue(value);
            if (!CanParse(binaryValue)) throw new ArgumentException("Invalid value");
            return binaryValue;
        }

        public bool SupportsTextSearch { get { return false; } }

        /// <summary>
        /// Sizes other than 8 and 16, 32 included, fall back to uint; PrimitiveSampleValue follows
        /// the same rule.
        /// </summary>
        public System.Type PrimitiveType
        {
            get
            {
                switch (_size)
                {
                    case 8: return typeof(byte);
                    case 16: return typeof(ushort);
                    default: return typeof(uint);
                }
            }
        }

        public object PrimitiveSampleValue
        {
            get
            {
                switch (_size)
                {
                    case 8: return (byte)1;
                    case 16: return (ushort)1;
                    default: return 1u;
                }
            }
        }

        public IConvertible ConvertToPrimitive(TextValue value)
        {
            // Returns total seconds as a double, whatever PrimitiveType is.
            return value.AsTimeSpan().TotalSeconds;
        }

        /// <summary>
        /// Only the timer type ID is recognized, giving a 32-bit descriptor with a resolution of
        /// 250 increments per second; any other ID returns null.
        /// </summary>
        public static IDataTypeDescriptor BuildDescriptor(byte servlinkTypeId)
        {
            if (servlinkTypeId == TimerServlinkTypeId)
            {
                return new TimerDescriptor(32, 250f);
            }

            return null;
        }
    }
}
