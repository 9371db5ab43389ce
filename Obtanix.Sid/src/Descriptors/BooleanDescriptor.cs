/*
 * Describes a boolean data type whose values are held as text. It accepts true/false words in any
 * case or a single 0 or 1 digit, and normalises them to the "True"/"False" form of bool.ToString.
 * Size may be 1 or 8. Reading and writing streams, and writing the type id, work only for size 8,
 * while size 1 serves bit fields inside a larger integer. BuildDescriptor maps the boolean type id
 * back to a size-8 descriptor. Ordering comparisons are not supported.
 */
namespace Obtanix.Sid.Descriptors
{
    using System;
    using System.Globalization;
    using Newtonsoft.Json;
    using System.Runtime.Serialization;
    using System.Text.RegularExpressions;
    using Obtanix.Utility;

    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class BooleanDescriptor : IBasicDataTypeDescriptor
    {
        /// <summary>
        /// This is the type id written by WriteServlinkTypeIdToStream and recognised by
        /// BuildDescriptor.
        /// </summary>
        private const byte BooleanServlinkTypeId = 1;

        [JsonProperty(PropertyName = "Size")]
        private readonly int _size;

        /// <summary>
        /// This constructor leaves the size at 0 until JSON fills it in.
        /// </summary>
        [JsonConstructor]
        internal BooleanDescriptor()
        {
            // This constructor need for Json serialization ( restoring a reference to a preserved object )
        }

        public BooleanDescriptor(int size)
        {
            // Any size other than 1 or 8 is rejected.
            if ((8 != size && 1 != size))
            {
                throw new ArgumentException("Specified boolean size is not supported.");
            }
            _size = size;
        }

        #region Backwards compatibility for serialization in old builds
        protected BooleanDescriptor(SerializationInfo info, StreamingContext context)
        {
            _size = info.GetInt32("_size");
        }
        #endregion

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("_size", _size);
        }

        public int Size
        {
            get { return _size; }
        }

        public int ByteCount
        {
            // One byte is reported whatever the size.
            get { return 1; }
        }

        public RangeLimitDescriptor DefaultMinimumRangeLimit()
        {
            return null;
        }

        public RangeLimitDescriptor DefaultMaximumRangeLimit()
        {
            return null;
        }

        /// <summary>
        /// The text check itself lives in the private string overload, and subclasses may override
        /// this version.
        /// </summary>
        public virtual bool CanParse(TextValue inputValue)
        {
            return this.CanParse(inputValue.AsString());
        }

        public bool IsPartialInputValid(TextValue inputValue)
        {
            // Only one 0 or 1 digit passes, so empty text or a partly typed word such as "t"
            // fails.
            return Regex.IsMatch(inputValue.AsString(), "^[01]{1,1}$", RegexOptions.IgnoreCase);
        }

        public bool IsRangeConstrained(RangeLimitDescriptor minimum, RangeLimitDescriptor maximum)
        {
            return false;
        }

        /// <summary>
        /// The size is checked before the value, so a size-1 descriptor throws
        /// NotImplementedException even for valid input.
        /// </summary>
        public virtual void WriteValueToStream(TextValue value, DataStream dataStream)
        {
            if (8 != _size)
            {
                throw new NotImplementedException("Only Boolean(size = 8) is currently implemented");
            }

            if (!this.CanParse(value))
            {
                throw new ArgumentException();
            }

            dataStream.WriteBoolean8(this.ValueAsBool(value.AsString()));
        }

        public TextValue ReadValueFromStream(DataStream dataStream)
        {
            if (8 != _size)
            {
                throw new NotImplementedException("Only Boolean(size = 8) is currently implemented");
            }

            // Invariant formatting gives "True" or "False".
            return new TextValue(dataStream.ReadBoolean8().ToString(CultureInfo.InvariantCulture));
        }

        public void WriteServlinkTypeIdToStream(DataStream dataStream)
        {
            if (8 != _size)
            {
                throw new NotImplementedException("Only Boolean(size = 8) is currently implemented");
            }

            dataStream.WriteUInt8(BooleanServlinkTypeId);
        }

        public int Compare(TextValue value1, TextValue value2)
        {
            throw new NotImplementedException("Can't compare Boolean values");
        }

        public TextValue CreateValue(string value)
        {
            if (!this.CanParse(value))
            {
                throw new ArgumentException("Invalid value");
            }

            // The value is normalised, so "1" becomes "True" and "FALSE" becomes "False".
            return new TextValue(this.ValueAsBool(value) ? true.ToString() : false.ToString());
        }

        public bool SupportsTextSearch
        {
            get { return false; }
        }

        public Type PrimitiveType
        {
            get { return typeof(bool); }
        }

        public object PrimitiveSampleValue
        {
            get { return true; }
        }

        public IConvertible ConvertToPrimitive(TextValue value)
        {
            return value.AsBoolean();
        }

        public override string ToString()
        {
            return "Boolean";
        }

        public override bool Equals(object obj)
        {
            var otherBooleanDescriptor = obj as BooleanDescriptor;
            if (null == otherBooleanDescriptor) return false;

            // Descriptors are equal when their sizes match, and GetHashCode returns that size.
            return this.Size == otherBooleanDescriptor.Size;
        }

        public override int GetHashCode()
        {
            return _size;
        }

        public static IDataTypeDescriptor BuildDescriptor(byte servlinkTypeId)
        {
            // Any other id gives null.
            return (BooleanServlinkTypeId == servlinkTypeId) ? new BooleanDescriptor(8) : null;
        }

        private bool CanParse(string inputValue)
        {
            // true.ToString() is always "True", and the comparison ignores case, so "TRUE" and
            // "false" pass.
            if (inputValue.Equals(true.ToString(), StringComparison.InvariantCultureIgnoreCase) ||
                inputValue.Equals(false.ToString(), StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            return Regex.IsMatch(inputValue, "^[01]{1,1}$", RegexOptions.IgnoreCase);
        }

        private bool ValueAsBool(string value)
        {
            // Only "false" in any case or exactly "0" gives false, and any other text gives true,
            // so callers check the text with CanParse first.
            return !(value.ToUpper().Equals(false.ToString().ToUpper()) || value.Equals(0.ToString()));
        }
    }
}
