/*
 * Describes a time data type that is either a date-time or a time span, kept on a stream as an
 * offset from BaseTime, the Unix epoch. Text goes through ToIComparable, which accepts a raw
 * seconds-and-milliseconds pair or else parses by the configured kind. WriteValueToStream turns
 * either result into a TimeSpan offset; ReadValueFromStream adds the read offset to BaseTime and
 * hands it to CreateValue, which renders text by kind. The kind is set by a constructor or an XML
 * Type attribute, and it is the only state used for equality and hashing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
  [Serializable]
  [JsonObject(MemberSerialization.OptIn)]
  public class WgTimeDescriptor : IFormatDescriptor, IBasicDataTypeDescriptor
  {
    /// <summary>
    /// Every stored offset is relative to this instant; with kind Unknown, any instant still in
    /// this year is treated as a time span.
    /// </summary>
    public static readonly DateTime BaseTime = new DateTime(1970, 1, 1);

    /// <summary>
    /// Unknown lets the value decide: parsing tries date-time before time span, and output picks by
    /// year.
    /// </summary>
    public enum WgTimeType
    {
      Unknown,
      DateTime,
      TimeSpan
    }

    /// <summary>
    /// The only serialized member; it stays Unknown for the JSON constructor and for
    /// BuildDescriptor.
    /// </summary>
    [JsonProperty("Type")]
    [JsonConverter(typeof(StringEnumConverter))]
    private WgTimeType _type = WgTimeType.Unknown;

    /// <summary>
    /// Millisecond-precision pattern used by CreateValue and FormatValue.
    /// </summary>
    internal const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

    /// <summary>
    /// One-byte id written by WriteServlinkTypeIdToStream and matched by BuildDescriptor.
    /// </summary>
    private const byte WgTimeServlinkTypeId = 64;

    [JsonConstructor]
    public WgTimeDescriptor()
    {
    }

    public WgTimeDescriptor(WgTimeType type)
    {
      _type = type;
    }

    /// <summary>
    /// Only a Type attribute is read, matched case-sensitively; values other than DateTime or
    /// TimeSpan leave the kind Unknown, and other attribute names are traced and skipped.
    /// </summary>
    public WgTimeDescriptor(XmlNode wgTimeNode)
    {
      foreach (XmlNode node in wgTimeNode.Attributes)
      {
        if (node.Name.Equals("Type"))
        {
          if (node.Value.Equals("DateTime"))
            _type = WgTimeType.DateTime;
          else if (node.Value.Equals("TimeSpan"))
            _type = WgTimeType.TimeSpan;
        }
        else
        {
          Trace.WriteLine("Unexpected attribute in WgTime definition.", "SID Parser");
        }
      }
    }

    public WgTimeType Type
    {
      get { return _type; }
    }

    /// <summary>
    /// The lowest limit is the epoch itself, so with kind Unknown or TimeSpan it renders as the
    /// zero span "00:00:00".
    /// </summary>
    public RangeLimitDescriptor DefaultMinimumRangeLimit()
    {
      return new RangeLimitDescriptor(
        true,
        CreateValue(BaseTime)
        );
    }

    /// <summary>
    /// Adds uint.MaxValue seconds (about 136 years) and then uint.MaxValue milliseconds (about 49.7
    /// days), the largest pair that CreateValue(string) can parse.
    /// </summary>
    public RangeLimitDescriptor DefaultMaximumRangeLimit()
    {
      var maximum = BaseTime.AddSeconds(uint.MaxValue);
      maximum = maximum.AddMilliseconds(uint.MaxValue);
      return new RangeLimitDescriptor(
        true,
        CreateValue(maximum)
        );
    }

    /// <summary>
    /// Eight bytes on the stream, the size of a UInt64.
    /// </summary>
    public int ByteCount
    {
      get
      {
        return sizeof(UInt64);
      }
    }

    /// <summary>
    /// True when the text yields a DateTime or a TimeSpan.
    /// </summary>
    public bool CanParse(TextValue inputValue)
    {
      return ToIComparable(inputValue) != null;
    }

    /// <summary>
    /// Returns a DateTime, a TimeSpan or null. The raw form is tried only for null or invariant
    /// culture, and it ignores the kind: two groups of up to ten digits, read as seconds and
    /// milliseconds past the epoch. For example, "90 500" gives the epoch plus 90.5 s, still in the
    /// epoch year, so it returns the span 00:01:30.5; "86400000 0" lands 1000 days later in another
    /// year and returns a DateTime.
    /// </summary>
    private IComparable ToIComparable(TextValue inputValue)
    {
      const string rawValueRegex = @"^\d{1,10}\s\d{1,10}$";
      if (inputValue.CultureInfo == null || inputValue.CultureInfo.Equals(CultureInfo.InvariantCulture))
      {
        if (Regex.IsMatch(inputValue.AsString(), rawValueRegex))
        {
          var numbers = inputValue.AsString().Split(' ');
          DateTime dateTime = BaseTime.AddSeconds(double.Parse(numbers[0]) + (double.Parse(numbers[1])) / 1000);
          if (dateTime.Year == BaseTime.Year)
          {
            return new TimeSpan(dateTime.Subtract(BaseTime).Ticks);
          }
          return dateTime;
        }
      }

      // Other text is parsed by kind; Unknown tries date-time first, so text that parses both ways
      // becomes a DateTime.
      switch (_type)
      {
        case WgTimeType.DateTime:
          return ParseAsDateTime(inputValue);
        case WgTimeType.TimeSpan:
          return ParseAsTimeSpan(inputValue);
        default:
          IComparable comparable = ParseAsDateTime(inputValue);
          if (comparable == null)
            return ParseAsTimeSpan(inputValue);
          else
            return comparable;
      }
    }

    /// <summary>
    /// Turns a failed AsDateTime into null so that ToIComparable can fall back; ParseAsTimeSpan
    /// does the same for time spans.
    /// </summary>
    private IComparable ParseAsDateTime(TextValue inputValue)
    {
      try
      {
        return inputValue.AsDateTime();
      }
      catch (Exception )
      {
        return null;
      }
    }

    private IComparable ParseAsTimeSpan(TextValue inputValue)
    {
      try
      {
        return inputValue.AsTimeSpan();
      }
      catch (Exception )
      {
        return null;
      }
    }

    public bool IsPartialInputValid(TextValue inputValue)
    {
      // Partial input checks are not offered for this type, and callers get NotSupportedException.
      throw new NotSupportedException();
    }

    public bool IsRangeConstrained(RangeLimitDescriptor minimum, RangeLimitDescriptor maximum)
    {
      // True if either supplied limit differs from the default that is built here.
      return !DefaultMinimumRangeLimit().Equals(minimum) || !DefaultMaximumRangeLimit().Equals(maximum);
    }

    public void WriteValueToStream(TextValue value, DataStream dataStream)
    {
      // Unparseable text throws ArgumentException. A DateTime is written as its offset from the
      // epoch; a TimeSpan is already an offset and is written as is.
      IComparable comparable = ToIComparable(value);
      if (comparable == null)
        throw new ArgumentException("Value was invalid");
      TimeSpan timeSpan = comparable as DateTime? != null ? ToTimeSpan((DateTime)comparable) : (TimeSpan)comparable;
      dataStream.WriteWgTime(timeSpan);
    }

    /// <summary>
    /// Overload for callers that hold a DateTime; it skips text parsing.
    /// </summary>
    public void WriteValueToStream(DateTime value, DataStream dataStream)
    {
      dataStream.WriteWgTime(ToTimeSpan(value));
    }

    private TimeSpan ToTimeSpan(DateTime value)
    {
      // An instant before the epoch gives a negative span.
      return value.Subtract(BaseTime);
    }

    /// <summary>
    /// The stream holds only the offset, so the text always comes from a DateTime through
    /// CreateValue; with kind Unknown, offsets within the epoch year read back as time-span text.
    /// </summary>
    public TextValue ReadValueFromStream(DataStream dataStream)
    {
      var timeSpan = new TimeSpan(dataStream.ReadWgTime().Ticks);

      var dateTime = BaseTime.Add(timeSpan);

      return CreateValue(dateTime);

    }

    public void WriteServlinkTypeIdToStream(DataStream dataStream)
    {
      dataStream.WriteUInt8(WgTimeServlinkTypeId);
    }

    /// <summary>
    /// Both values must parse to the same kind; null or a DateTime compared with a TimeSpan raises
    /// an exception instead of giving an order.
    /// </summary>
    public int Compare(TextValue value1, TextValue value2)
    {
      return ToIComparable(value1).CompareTo(ToIComparable(value2));
    }

    /// <summary>
    /// Always applies DateTimeFormat, whatever the value; only the culture comes from the caller.
    /// </summary>
    public string FormatValue(IFormattable value, CultureInfo cultureInfo)
    {
      return value.ToString(DateTimeFormat, cultureInfo);
    }

    public string Format(TextValue value, string formatString, IFormatProvider provider)
    {
      // Reads the value through AsDateTime, whatever the kind, then applies the caller's format.
      return value.AsDateTime().ToString(formatString, provider);
    }

    /// <summary>
    /// Expects raw "seconds milliseconds" text with each part parsed as uint, so negative,
    /// non-numeric or missing parts throw. For example, "3600 250" becomes the epoch plus 1 h 0.25
    /// s before it is rendered by kind.
    /// </summary>
    public TextValue CreateValue(string value)
    {
      string[] parts = value.Split(' ');
      DateTime dateTime = BaseTime.AddSeconds(uint.Parse(parts[0]));
      dateTime = dateTime.AddMilliseconds(uint.Parse(parts[1]));
      return CreateValue(dateTime);
    }

    /// <summary>
    /// Renders by kind: DateTime uses DateTimeFormat, TimeSpan prints the offset from the epoch,
    /// and Unknown uses the offset only while the instant lies in the epoch year. For example, the
    /// epoch plus 3600.25 s prints as "01:00:00.2500000" for TimeSpan and for Unknown.
    /// </summary>
    public TextValue CreateValue(DateTime dateTime)
    {
      string text = null;
      switch (_type)
      {
        case WgTimeType.DateTime:
          text = dateTime.ToString(DateTimeFormat);
          break;
        case WgTimeType.TimeSpan:
          text = dateTime.Subtract(BaseTime).ToString();
          break;
        default:
          if (dateTime.Year == BaseTime.Year)
          {
            text = dateTime.Subtract(BaseTime).ToString();
          }
          else
          {
            text = dateTime.ToString(DateTimeFormat);
          }
          break;
      }

      return new TextValue(text);
    }

    public bool SupportsTextSearch
    {
      get { return false; }
    }

    public Type PrimitiveType
    {
      // Every kind but TimeSpan, Unknown included, maps to DateTime.
      get { return _type != WgTimeType.TimeSpan ? typeof(DateTime) : typeof(TimeSpan); }
    }

    public object PrimitiveSampleValue
    {
      // The DateTime sample is the current time, so it differs on each read.
      get { return _type == WgTimeType.TimeSpan ? TimeSpan.Zero : (object)DateTime.Now; }
    }

    /// <summary>
    /// TimeSpan is not IConvertible, so a span becomes its total seconds as a double; a DateTime is
    /// returned as is, and unparseable text gives null.
    /// </summary>
    public IConvertible ConvertToPrimitive(TextValue value)
    {
      object comparable = ToIComparable(value);
      if (comparable is TimeSpan)
        return ((TimeSpan)comparable).TotalSeconds;
      return (IConvertible)comparable;
    }

    public override bool Equals(object other)
    {
      // Descriptors are equal when their kinds match, in step with GetHashCode.
      if (!(other is WgTimeDescriptor))
        return false;
      return _type == ((WgTimeDescriptor)other)._type;
    }

    public override int GetHashCode()
    {
      return _type.GetHashCode();
    }

    /// <summary>
    /// Fits DescriptorBuilderDelegate: the WgTime id gives an Unknown-kind descriptor, and any
    /// other id gives null.
    /// </summary>
    public static IDataTypeDescriptor BuildDescriptor(byte servlinkTypeId)
    {
      if (servlinkTypeId == WgTimeServlinkTypeId)
        return new WgTimeDescriptor();
      return null;
    }
  }
}
