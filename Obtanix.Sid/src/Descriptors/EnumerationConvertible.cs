/*
 * Carries an enumeration member as a numeric value plus its display name, so code that takes
 * IConvertible can treat it much like an enum. Every numeric and type conversion is forwarded to
 * the stored long, while both ToString overloads return the stored name instead. Both fields are
 * set once in the constructor and serialized by Newtonsoft.Json under explicit property names, so
 * the JSON shape does not depend on the private field names.
 */
using System;
using Newtonsoft.Json;

// ReSharper disable CheckNamespace
namespace Obtanix.Sid.Descriptors
// ReSharper restore CheckNamespace
{
    /// <summary>
    /// Simple convert wrapper to allow pretending that a enum string value is an enum
    /// </summary>
    public class EnumerationConvertible : IConvertible
    {
        /// <summary>
        /// Name returned by both ToString overloads.
        /// </summary>
        [JsonProperty(PropertyName = "EnumString")]
        private readonly string _enumString;

        /// <summary>
        /// Numeric value behind every conversion except the string ones.
        /// </summary>
        [JsonProperty(PropertyName = "EnumValue")]
        private readonly long _enumValue;

        /// <summary>
        /// For example, (3, "Red") gives 3 from ToInt32 and "Red" from ToString.
        /// </summary>
        public EnumerationConvertible(long enumValue, string enumString)
        {
            _enumString = enumString;
            _enumValue = enumValue;
        }

        #region Implementation of IConvertible
        /// <inheritdoc />
        public TypeCode GetTypeCode()
        {
            // Reports TypeCode.Int64, so type-code based callers treat the object as a 64-bit
            // integer rather than as a string.
            return _enumValue.GetTypeCode();
        }

        public bool ToBoolean(IFormatProvider provider)
        {
            return ((IConvertible) _enumValue).ToBoolean(provider);
        }

        public byte ToByte(IFormatProvider provider)
        {
            // Conversions go through long's IConvertible, so a value outside the target range,
            // such as 300 for a byte, throws OverflowException instead of wrapping.
            return ((IConvertible)_enumValue).ToByte(provider);
        }

        public char ToChar(IFormatProvider provider)
        {
            return ((IConvertible)_enumValue).ToChar(provider);
        }

        public DateTime ToDateTime(IFormatProvider provider)
        {
            return ((IConvertible)_enumValue).ToDateTime(provider);
        }

        public decimal ToDecimal(IFormatProvider provider)
        {
            return ((IConvertible)_enumValue).ToDecimal(provider);
        }

        public double ToDouble(IFormatProvider provider)
        {
            return ((IConvertible)_enumValue).ToDouble(provider);
        }

        public short ToInt16(IFormatProvider provider)
        {
            return ((IConvertible)_enumValue).ToInt16(provider);
        }

        public int ToInt32(IFormatProvider provider)
        {
            return ((IConvertible)_enumValue).ToInt32(provider);
        }

        public long ToInt64(IFormatProvider provider)
        {
            return ((IConvertible)_enumValue).ToInt64(provider);
        }

        public sbyte ToSByte(IFormatProvider provider)
        {
            return ((IConvertible)_enumValue).ToSByte(provider);
        }

        public float ToSingle(IFormatProvider provider)
        {
            return ((IConvertible)_enumValue).ToSingle(provider);
        }

        public string ToString(IFormatProvider provider)
        {
            // Returns the name whatever the provider, so culture formatting never applies.
            return _enumString;
        }

        public object ToType(Type conversionType, IFormatProvider provider)
        {
            return ((IConvertible)_enumValue).ToType(conversionType, provider);
        }

        public ushort ToUInt16(IFormatProvider provider)
        {
            return ((IConvertible)_enumValue).ToUInt16(provider);
        }

        public uint ToUInt32(IFormatProvider provider)
        {
            return ((IConvertible)_enumValue).ToUInt32(provider);
        }

        public ulong ToUInt64(IFormatProvider provider)
        {
            return ((IConvertible)_enumValue).ToUInt64(provider);
        }
        #endregion

        /// <inheritdoc />
        public override string ToString()
        {
            return _enumString;
        }

        #region Overrides of Object
        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Uses reference identity, so two instances with the same value and name usually hash
            // differently, matching the Equals inherited from object.
            return base.GetHashCode();
        }
        #endregion
    }
}
