/*
 * Describes a floating-point data type whose precision is Single or Double, although the public
 * constructors accept only Single. Precision drives byte count, default range limits, comparison,
 * formatting and primitive conversion. Stream reads, writes and the type id always use a 32-bit
 * float. Input checks use the same regular expressions as FixedRealDescriptor, and Increment and
 * Decrement either scale by a percentage or step by 0.01 near zero, computing in double. Values
 * are rendered in round-trip form, and state is persisted through ISerializable and opt-in JSON.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Text.RegularExpressions;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
  [Serializable]
  [JsonObject(MemberSerialization.OptIn, ItemTypeNameHandling = TypeNameHandling.All)]
  public class FloatDescriptor : ISerializable, INumericDescriptor, IFormatDescriptor, IBasicDataTypeDescriptor
  {
    private const byte FloatServlinkTypeId = 32;
    [JsonProperty(PropertyName = "Precision")]
    [JsonConverter(typeof(StringEnumConverter))]
    private readonly PrecisionEnum _precision;
    [JsonProperty(PropertyName = "MaximumPercentageChange")]
    private uint _maximumPercentageChange = SidDocument.DefaultMaximumPercentageChanged;

    /// <summary>
    /// Used by JSON deserialization, which fills fields directly and so bypasses the Single-only
    /// check in the public constructor.
    /// </summary>
    [JsonConstructor]
    private FloatDescriptor()
    {
    }

    public FloatDescriptor(PrecisionEnum precision) : this(precision, SidDocument.DefaultMaximumPercentageChanged)
    {
    }

    public FloatDescriptor(PrecisionEnum precision, uint maximumPercentageChange)
    {
      // Double has branches elsewhere, but only Single can be built through this constructor; any
      // other precision throws NotImplementedException.
      if (precision != PrecisionEnum.Single) throw new NotImplementedException("Float: only single precision currently implemented");
      _precision = precision;
      _maximumPercentageChange = maximumPercentageChange;
    }

    /// <summary>
    /// A missing or zero stored percentage falls back to the default. The stored precision is taken
    /// as is, without the Single-only check.
    /// </summary>
    protected FloatDescriptor(SerializationInfo info, StreamingContext context)
    {
      _precision = (PrecisionEnum) info.GetValue("_precision", typeof (PrecisionEnum));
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
      info.AddValue("_precision", _precision);
      info.AddValue("_maximumPercentageChange", _maximumPercentageChange);
    }

    public PrecisionEnum Precision
    {
      get { return _precision; }
    }

    /// <summary>
    /// Only precision is compared, so the percentage setting affects neither equality nor the hash
    /// code.
    /// </summary>
    public override bool Equals(Object obj)
    {
      // If parameter cannot be cast to Descriptor return false.
      var p = obj as FloatDescriptor;
      if (p == null)
      {
        return false;
      }

      // Return true if the fields match:
      return _precision == p._precision;
    }

    public override int GetHashCode()
    {
      return _precision.GetHashCode();
    }

    public int ByteCount
    {
      get
      {
        // 4 bytes for Single and 8 for Double, while the stream methods always move 4.
        return _precision.Equals(PrecisionEnum.Single) ? sizeof(float) : sizeof(double);
      }
    }

    public RangeLimitDescriptor DefaultMinimumRangeLimit()
    {
      // Limits are the full float or double range, written in round-trip form with the invariant
      // culture.
      return new RangeLimitDescriptor(true, new TextValue(_precision == PrecisionEnum.Single ? ToInvariantString(float.MinValue) : ToInvariantString(double.MinValue)));
    }

    public RangeLimitDescriptor DefaultMaximumRangeLimit()
    {
      return new RangeLimitDescriptor(true, new TextValue(_precision == PrecisionEnum.Single ? ToInvariantString(float.MaxValue) : ToInvariantString(double.MaxValue)));
    }

    public bool CanParse(TextValue inputValue)
    {
      // Accepts an optional sign, then optional digits ending in the culture's decimal separator,
      // then required digits, then an optional exponent. The partial form below also accepts
      // unfinished text such as "-" or "1e".
      string regex = @"^[" +
        Regex.Escape(inputValue.CultureInfo.NumberFormat.NegativeSign) + Regex.Escape(inputValue.CultureInfo.NumberFormat.PositiveSign) +
        @"]?(\d*" + Regex.Escape(inputValue.CultureInfo.NumberFormat.NumberDecimalSeparator) + @")?\d+([eE][" +
        Regex.Escape(inputValue.CultureInfo.NumberFormat.NegativeSign) + Regex.Escape(inputValue.CultureInfo.NumberFormat.PositiveSign) +
        @"]?\d+)?$";
      return Regex.IsMatch(inputValue.AsString(), regex, RegexOptions.IgnoreCase);
    }

    public bool IsPartialInputValid(TextValue inputValue)
    {
      string regex = @"^[" +
        Regex.Escape(inputValue.CultureInfo.NumberFormat.NegativeSign) + Regex.Escape(inputValue.CultureInfo.NumberFormat.PositiveSign) + 
        @"]?(\d*" + Regex.Escape(inputValue.CultureInfo.NumberFormat.NumberDecimalSeparator) + @")?(\d+([eE][" +
        Regex.Escape(inputValue.CultureInfo.NumberFormat.NegativeSign) + Regex.Escape(inputValue.CultureInfo.NumberFormat.PositiveSign) +
        @"]?\d*)?)?$";
      return Regex.IsMatch(inputValue.AsString(), regex, RegexOptions.IgnoreCase);
    }

    public virtual string Format(TextValue value, string numberFormat, IFormatProvider provider)
    {
      try
      {
        // Anything other than Double is parsed and formatted as float. FixFormat replaces an empty
        // or "g" format with "r".
        if (_precision != PrecisionEnum.Double)
        {
          var result = value.AsFloat();
          return result.ToString(FixFormat(numberFormat), provider);
        }
        else
        {
          var result = value.AsDouble();
          return result.ToString(FixFormat(numberFormat), provider);
        }
      }
      catch (Exception ex)
      {
        Trace.WriteLine($"FloatDescriptor.Format(): {ex}");
        throw ex;
      }
    }

    public bool IsRangeConstrained(RangeLimitDescriptor minimum, RangeLimitDescriptor maximum)
    {
      return !DefaultMinimumRangeLimit().Equals(minimum) || !DefaultMaximumRangeLimit().Equals(maximum);
    }

    public void WriteValueToStream(TextValue value, DataStream dataStream)
    {
      // Always written as a 32-bit float, whatever the precision.
      dataStream.WriteSingle(value.AsFloat());
    }

    public TextValue ReadValueFromStream(DataStream dataStream)
    {
      // Read back in round-trip form, so the text parses to the same float.
      return new TextValue(ToInvariantString(dataStream.ReadSingle()));
    }

    public void WriteServlinkTypeIdToStream(DataStream dataStream)
    {
      dataStream.WriteUInt8(FloatServlinkTypeId);
    }

    public int Compare(TextValue value1, TextValue value2)
    {
      // Both values are parsed at the descriptor's precision. Strings that map to the same float
      // therefore compare equal under Single even if they differ as doubles.
      return _precision != PrecisionEnum.Double ? value1.AsFloat().CompareTo(value2.AsFloat()) : value1.AsDouble().CompareTo(value2.AsDouble());
    }

    public string FormatValue(IFormattable value, CultureInfo cultureInfo)
    {
      return value.ToString("r", cultureInfo);
    }

    private string ToInvariantString(IFormattable value)
    {
      // Round-trip format with the invariant culture, used for stored values, range limits and the
      // Increment and Decrement factors.
      return value.ToString("r", CultureInfo.InvariantCulture);
    }

    public TextValue CreateValue(string value)
    {
      var result = new TextValue(value);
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
      // Reported as float for both precisions, whereas ConvertToPrimitive returns a double for
      // Double.
      get { return typeof (float); }
    }

    public object PrimitiveSampleValue
    {
      get { return 1.0f; }
    }

    public IConvertible ConvertToPrimitive(TextValue value)
    {
      if (_precision == PrecisionEnum.Double)
      {
        return value.AsDouble();
      }
      else
      {
        return value.AsFloat();
      }
    }

    public string Increment(TextValue value, string numberFormat, CultureInfo cultureInfo, uint incrementPercentage)
    {
      // Uses the same factor as FixedRealDescriptor.Increment, |sign + p/100|: at 5 percent, 10
      // becomes 10.5 and −10 becomes −9.5. Values within −0.2..0.2 add 0.01. The factor is passed
      // as round-trip invariant text, so Multiply parses it back unchanged.
      float incrementPercent = Compare(value, new TextValue("0")) >= 0 ? 1 : -1;
      incrementPercent = Math.Abs(incrementPercent + Convert.ToSingle(incrementPercentage) / 100.0f);
      if (Compare(value, new TextValue("-0.2")) < 0 || Compare(value, new TextValue("0.2")) > 0)
      {
        return Multiply(value, FixFormat(numberFormat), cultureInfo, new TextValue(ToInvariantString(incrementPercent)));
      }
      return Add(value, FixFormat(numberFormat), cultureInfo, new TextValue("0.01"));
    }

    public string Decrement(TextValue value, string numberFormat, CultureInfo cultureInfo, uint decrementPercentage)
    {
      // Mirror of Increment using |sign − p/100|: at 5 percent, 10 becomes 9.5 and −10 becomes
      // −10.5. Values within −0.2..0.2 subtract 0.01.
      float decrementPercent = Compare(value, new TextValue("0")) >= 0 ? 1 : -1;
      decrementPercent = Math.Abs(decrementPercent - Convert.ToSingle(decrementPercentage) / 100.0f);
      if (Compare(value, new TextValue("-0.2")) < 0 || Compare(value, new TextValue("0.2")) > 0)
      {
        return Multiply(value, FixFormat(numberFormat), cultureInfo, new TextValue(ToInvariantString(decrementPercent)));
      }
      return Subtract(value, FixFormat(numberFormat), cultureInfo, new TextValue("0.01"));
    }

    /// <summary>
    /// These helpers compute in double for both precisions and format through FixFormat. Dividing
    /// by zero yields infinity or NaN rather than throwing.
    /// </summary>
    public string Add(TextValue value, string numberFormat, CultureInfo cultureInfo, TextValue addValue)
    {
      return (value.AsDouble() + addValue.AsDouble()).ToString(FixFormat(numberFormat), cultureInfo);
    }

    public string Subtract(TextValue value, string numberFormat, CultureInfo cultureInfo, TextValue subtractValue)
    {
      return (value.AsDouble() - subtractValue.AsDouble()).ToString(FixFormat(numberFormat), cultureInfo);
    }

    public string Multiply(TextValue value, string numberFormat, CultureInfo cultureInfo, TextValue multiplyValue)
    {
      return (value.AsDouble() * multiplyValue.AsDouble()).ToString(FixFormat(numberFormat), cultureInfo);
    }

    public string Divide(TextValue value, string numberFormat, CultureInfo cultureInfo, TextValue divideValue)
    {
      return (value.AsDouble() / divideValue.AsDouble()).ToString(FixFormat(numberFormat), cultureInfo);
    }

    public uint MaximumPercentageChange
    {
      get { return _maximumPercentageChange; }
      set { _maximumPercentageChange = value; }
    }

    public override string ToString()
    {
      // Any precision other than Double is reported as Single.
      switch (_precision)
      {
        case PrecisionEnum.Double:
          return PrecisionEnum.Double.ToString();
        default:
          return PrecisionEnum.Single.ToString();
      }
    }

    public static IDataTypeDescriptor BuildDescriptor(byte servlinkTypeId)
    {
      // The float type id maps back to a Single descriptor; every other id gives null.
      return servlinkTypeId == FloatServlinkTypeId ? new FloatDescriptor(PrecisionEnum.Single) : null;
    }

    public enum PrecisionEnum
    {
      [SuppressMessage("ReSharper", "InconsistentNaming")]
      Single,
      [SuppressMessage("ReSharper", "InconsistentNaming")]
      Double
    }

    private static string FixFormat(string format)
    {
      return string.IsNullOrEmpty(format) || format.Equals("g") ? "r" : format; // {0:g} has bad floating-point behavior, so use {0:r}
    }
  }
}
