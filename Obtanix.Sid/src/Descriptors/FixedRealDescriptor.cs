/*
 * Describes a signed fixed-point real made of a whole part and a fractional part, both counted in
 * bits. Its default range limits are computed from those sizes, and text input is validated with
 * culture-aware regular expressions. Arithmetic and comparison work on decimal values parsed from
 * TextValue. Reading, writing and type-id output on a DataStream support only the 16x16 layout,
 * which BuildDescriptor also recreates from that type id. State is persisted both through
 * ISerializable and through opt-in JSON properties.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
  [Serializable]
  [JsonObject(MemberSerialization.OptIn)]
  public class FixedRealDescriptor : ISerializable, INumericDescriptor, IFormatDescriptor, IBasicDataTypeDescriptor
  {
    private const byte FixedRealServlinkTypeId = 48;
    [JsonProperty(PropertyName = "WholeSize")]
    private readonly int _wholeSize;
    [JsonProperty(PropertyName = "ParamN_fractionSizeame")]
    private readonly int _fractionSize;
    /// <summary>
    /// Percentage used by Increment and Decrement to scale values; it starts at the document-wide
    /// default.
    /// </summary>
    [JsonProperty(PropertyName = "MaximumPercentageChange")]
    private uint _maximumPercentageChange = SidDocument.DefaultMaximumPercentageChanged;

    [JsonConstructor]
    protected FixedRealDescriptor()
    { }

    public FixedRealDescriptor(int wholeSize, int fractionSize) : this(wholeSize, fractionSize, SidDocument.DefaultMaximumPercentageChanged)
    { }

    public FixedRealDescriptor(int wholeSize, int fractionSize, uint maximumPercentageChange)
    {
      _wholeSize = wholeSize;
      _fractionSize = fractionSize;
      _maximumPercentageChange = maximumPercentageChange;
    }

    /// <summary>
    /// Serialized data may lack the percentage field. Both a missing value and a stored zero fall
    /// back to the default, so a deserialized instance never carries zero.
    /// </summary>
    protected FixedRealDescriptor(SerializationInfo info, StreamingContext context)
    {
      _wholeSize = info.GetInt32("_wholeSize");
      _fractionSize = info.GetInt32("_fractionSize");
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
        _maximumPercentageChange = SidDocument.DefaultMaximumPercentageChanged;
      }
    }

    public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      info.AddValue("_wholeSize", _wholeSize);
      info.AddValue("_fractionSize", _fractionSize);
      info.AddValue("_maximumPercentageChange", _maximumPercentageChange);
    }

    public int WholeSize
    {
      get { return _wholeSize; }
    }

    public int FractionSize { get { return _fractionSize; } }

    /// <summary>
    /// Equality and hashing use only the two sizes, so descriptors that differ only in maximum
    /// percentage change compare equal.
    /// </summary>
    public override bool Equals(Object obj)
    {
      // If parameter cannot be cast to Descriptor return false.
      var p = obj as FixedRealDescriptor;
      if (p == null)
      {
        return false;
      }

      // Return true if the fields match:
      return (_wholeSize == p._wholeSize) && (_fractionSize == p._fractionSize);
    }

    public override int GetHashCode()
    {
      return _wholeSize * 31 + _fractionSize;
    }

    // NOTE: "wholeSize" always includes 1 bit for sign

    private decimal MaxWholeValue
    {
      get
      {
        // Largest whole part the signed field can hold is 2^(WholeSize − 1) − 1, so 16 bits give
        // 32767.
        return (decimal) Math.Pow(2, WholeSize - 1) - decimal.One;
      }
    }

    private decimal MaxFractionalValue
    {
      get
      {
        // Adds 1/2 + 1/4 + … once per fractional bit, which equals 1 − 2^−FractionSize. For 16
        // bits this gives 0.9999847412109375.
        decimal result = 0.0M;
        decimal power = decimal.One;
        for (int bit = 0; bit < FractionSize; bit++)
        {
          power *= 0.5M;
          result += power;
        }
        return result;
      }
    }

    public int ByteCount
    {
      // Integer division of the total bit count by 8, so 16 + 16 bits give 4 bytes.
      get { return (_wholeSize + _fractionSize) / 8; }
    }

    public RangeLimitDescriptor DefaultMinimumRangeLimit()
    {
      // The limits are symmetric and written with the invariant culture. For 16x16 the minimum is
      // −32767.9999847412109375 and the maximum is the same value without the sign.
      return new RangeLimitDescriptor(true,
        new TextValue((decimal.MinusOne * (MaxWholeValue + MaxFractionalValue)).ToString(CultureInfo.InvariantCulture)));
    }

    public RangeLimitDescriptor DefaultMaximumRangeLimit()
    {
      return new RangeLimitDescriptor(true,
        new TextValue((MaxWholeValue + MaxFractionalValue).ToString(CultureInfo.InvariantCulture)));
    }

    public bool CanParse(TextValue inputValue)
    {
      // Accepts an optional sign, then an optional run of digits ending in the culture's decimal
      // separator, then at least one digit, then an optional exponent with optional sign. With the
      // invariant culture "-1.5e3" and ".5" pass. "5." fails because a digit must follow the
      // separator.
      string regex = @"^[" +
        Regex.Escape(inputValue.CultureInfo.NumberFormat.NegativeSign) + Regex.Escape(inputValue.CultureInfo.NumberFormat.PositiveSign) +
        @"]?(\d*" + Regex.Escape(inputValue.CultureInfo.NumberFormat.NumberDecimalSeparator) + @")?\d+([eE][" +
        Regex.Escape(inputValue.CultureInfo.NumberFormat.NegativeSign) + Regex.Escape(inputValue.CultureInfo.NumberFormat.PositiveSign) +
        @"]?\d+)?$";
      return Regex.IsMatch(inputValue.AsString(), regex, RegexOptions.IgnoreCase);
    }

    public bool IsPartialInputValid(TextValue inputValue)
    {
      // Same shape as CanParse, but the digits after the separator and after the exponent marker
      // are optional. Text still being typed, such as "", "-", "5." or "1e", therefore passes.
      string regex = @"^[" +
        Regex.Escape(inputValue.CultureInfo.NumberFormat.NegativeSign) + Regex.Escape(inputValue.CultureInfo.NumberFormat.PositiveSign) +
        @"]?(\d*" + Regex.Escape(inputValue.CultureInfo.NumberFormat.NumberDecimalSeparator) + @")?(\d+([eE]["
        + Regex.Escape(inputValue.CultureInfo.NumberFormat.NegativeSign) + Regex.Escape(inputValue.CultureInfo.NumberFormat.PositiveSign) +
        @"]?\d*)?)?$";
      return Regex.IsMatch(inputValue.AsString(), regex, RegexOptions.IgnoreCase);
    }

    public string Format(TextValue value, string numberFormat, IFormatProvider provider)
    {
      // The value is parsed as decimal and formatted with the given format and provider; any
      // failure is traced and rethrown.
      try
      {
        var result = value.AsDecimal();
        return result.ToString(numberFormat, provider);
      }
      catch (Exception ex)
      {
        System.Diagnostics.Trace.WriteLine($"FixedRealDescriptor.Format(): {ex}");
        throw ex;
      }
    }

    public bool IsRangeConstrained(RangeLimitDescriptor minimum, RangeLimitDescriptor maximum)
    {
      // True when either supplied limit differs from the default computed from the bit sizes.
      return !DefaultMinimumRangeLimit().Equals(minimum) || !DefaultMaximumRangeLimit().Equals(maximum);
    }

    public void WriteValueToStream(TextValue value, DataStream dataStream)
    {
      if ((_wholeSize != 16) || (_fractionSize != 16))
      {
        throw new NotSupportedException("Only 16x16 fixed-point reals are currently supported");
      }
      dataStream.WriteFixed16x16(value.AsDecimal());
    }

    public TextValue ReadValueFromStream(DataStream dataStream)
    {
      if ((_wholeSize != 16) || (_fractionSize != 16))
      {
        throw new NotSupportedException("Only 16x16 fixed-point reals are currently supported");
      }
      // The decimal read back is rendered with the invariant culture, so the stored text does not
      // depend on the current culture.
      return new TextValue(dataStream.ReadFixed16x16().ToString(CultureInfo.InvariantCulture));
    }

    public void WriteServlinkTypeIdToStream(DataStream dataStream)
    {
      if ((_wholeSize != 16) || (_fractionSize != 16))
      {
        throw new NotSupportedException("Only 16x16 fixed-point reals are currently supported");
      }
      dataStream.WriteUInt8(FixedRealServlinkTypeId);
    }

    public int Compare(TextValue value1, TextValue value2)
    {
      return value1.AsDecimal().CompareTo(value2.AsDecimal());
    }

    public string FormatValue(IFormattable value, CultureInfo cultureInfo)
    {
      // Uses general "g" formatting, unlike FloatDescriptor, which uses round-trip "r".
      return value.ToString("g", cultureInfo);
    }

    public TextValue CreateValue(string value)
    {
      var result = new TextValue(value);
      // Text that CanParse refuses is rejected, so partial input such as "5." is not accepted as a
      // value.
      if (!CanParse(result))
      {
        throw new ArgumentException("Invalid value");
      }
      return result;
    }

    public bool SupportsTextSearch
    {
      get { return false; }
    }

    public Type PrimitiveType
    {
      get { return typeof(decimal); }
    }

    public object PrimitiveSampleValue
    {
      get { return 1.0m; }
    }

    public IConvertible ConvertToPrimitive(TextValue value)
    {
      return value.AsDecimal();
    }

    public string Increment(TextValue value, string numberFormat, CultureInfo cultureInfo, uint incrementPercentage)
    {
      // The factor is |sign + p/100|, where sign is +1 for non-negative values and −1 for negative
      // ones. With 5 percent, 10 becomes 10 × 1.05 = 10.5 and −10 becomes −10 × 0.95 = −9.5.
      // Values within −0.2..0.2 inclusive add a fixed 0.01 instead of being scaled.
      float incrementPercent = Compare(value, new TextValue("0")) >= 0 ? 1 : -1;
      incrementPercent = Math.Abs(incrementPercent + Convert.ToSingle(incrementPercentage) / 100.0f);
      if (Compare(value, new TextValue("-0.2")) < 0 || Compare(value, new TextValue("0.2")) > 0)
      {
        return Multiply(value, numberFormat, cultureInfo, new TextValue(incrementPercent.ToString(CultureInfo.InvariantCulture)));
      }
      return Add(value, numberFormat, cultureInfo, new TextValue("0.01"));
    }

    public string Decrement(TextValue value, string numberFormat, CultureInfo cultureInfo, uint decrementPercentage)
    {
      // Mirror of Increment using |sign − p/100|: at 5 percent, 10 becomes 9.5 and −10 becomes
      // −10.5. Values within −0.2..0.2 inclusive subtract 0.01.
      float decrementPercent = Compare(value, new TextValue("0")) >= 0 ? 1 : -1;
      decrementPercent = Math.Abs(decrementPercent - Convert.ToSingle(decrementPercentage) / 100.0f);
      if (Compare(value, new TextValue("-0.2")) < 0 || Compare(value, new TextValue("0.2")) > 0)
      {
        return Multiply(value, numberFormat, cultureInfo, new TextValue(decrementPercent.ToString(CultureInfo.InvariantCulture)));
      }
      return Subtract(value, numberFormat, cultureInfo, new TextValue("0.01"));
    }

    /// <summary>
    /// These helpers compute in decimal and format with the caller's format and culture. Divide
    /// throws DivideByZeroException on a zero divisor.
    /// </summary>
    public string Add(TextValue value, string numberFormat, CultureInfo cultureInfo, TextValue addValue)
    {
      return (value.AsDecimal() + addValue.AsDecimal()).ToString(numberFormat, cultureInfo);
    }

    public string Subtract(TextValue value, string numberFormat, CultureInfo cultureInfo, TextValue subtractValue)
    {
      return (value.AsDecimal() - subtractValue.AsDecimal()).ToString(numberFormat, cultureInfo);
    }

    public string Multiply(TextValue value, string numberFormat, CultureInfo cultureInfo, TextValue multiplyValue)
    {
      return (value.AsDecimal() * multiplyValue.AsDecimal()).ToString(numberFormat, cultureInfo);
    }

    public string Divide(TextValue value, string numberFormat, CultureInfo cultureInfo, TextValue divideValue)
    {
      return (value.AsDecimal() / divideValue.AsDecimal()).ToString(numberFormat, cultureInfo);
    }
    public uint MaximumPercentageChange
    {
      get { return _maximumPercentageChange; }
      set { _maximumPercentageChange = value; }
    }

    public static IDataTypeDescriptor BuildDescriptor(byte servlinkTypeId)
    {
      // Inverse of WriteServlinkTypeIdToStream: the fixed-real type id yields a 16x16 descriptor
      // with the default percentage, and any other id yields null.
      return servlinkTypeId == FixedRealServlinkTypeId ? new FixedRealDescriptor(16, 16) : null;
    }
  }
}
