using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Obtanix.Utility;

namespace Obtanix.Sid
{
  /// <summary>
  /// A class representing a text value of any format, including a format that represents a string array
  /// </summary>
  [Serializable()]
  [TypeConverter(typeof(TextValueConverter))]
  [JsonObject(MemberSerialization.OptIn)]
  public class TextValue : ISerializable
  {
    /// <summary>
    /// One variant of a method used to convert a given value to a string
    /// </summary>
    /// <typeparam name="T">The type of value this method is meant to convert to a string</typeparam>
    /// <param name="value">The specific value to convert to a string</param>
    /// <returns>The string representation of the given value</returns>
    public delegate string ConvertToString<T>(T value);

    /// <summary>
    /// Initializes a new instance of the <see cref="TextValue"/> class using invariant culture
    /// </summary>
    /// <param name="value">Specified text value</param>
    public TextValue(string value)
      : this(value, CultureInfo.InvariantCulture)
    {
    }

    /// <summary>
    /// Field representing the values
    /// </summary>
   [JsonProperty(PropertyName = "Value")]
    private readonly string[] _value;

    /// <summary>
    /// Field representing the culture info
    /// </summary>
    [JsonProperty(PropertyName = "SerializableCultureInfo")]
    private SerializableCultureInfo _serializableCultureInfo = new SerializableCultureInfo(CultureInfo.InvariantCulture);

    /// <summary>
    /// Initializes a new instance of the TextValue class with the specified value and culture info
    /// </summary>
    /// <param name="value">Value</param>
    /// <param name="cultureInfo">Culture info</param>
    public TextValue(string value, CultureInfo cultureInfo)
        : this(value, cultureInfo, false)
    {
    }

    /// <summary>
    /// Initializes a new instance of the TextValue class with the specified value and culture info
    /// </summary>
    /// <param name="value">Value</param>
    /// <param name="cultureInfo">Culture info</param>
    /// <param name="spaceDelimited">Single string</param>
    public TextValue(string value, CultureInfo cultureInfo, bool spaceDelimited)
    {
      if (value == null)
      {
        throw new ArgumentNullException("Value cannot be null");
      }

      _value = spaceDelimited ? value.Split(' ') : new[] { value };
      _serializableCultureInfo = new SerializableCultureInfo(cultureInfo);
    }

    [JsonConstructor]
    public TextValue()
    {
    }

    /// <summary>
    /// Convert a space delimited string to a TextValue using the invariant culture
    /// </summary>
    /// <param name="value">Space-delimited string</param>
    /// <returns>New TextValue with space delimited strings as an array of values</returns>
    public static TextValue FromSpaceDelimited(string value)
    {
      return new TextValue(value, CultureInfo.InvariantCulture, true);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TextValue"/> class, using an invariant culture
    /// </summary>
    /// <param name="valueList">A list of string value</param>
    public TextValue(string[] valueList)
        : this(valueList, CultureInfo.InvariantCulture)
    {
    }

    /// <summary>
    /// Initializes a new instance of the TextValue class, using the specified list of values and culture info
    /// </summary>
    /// <param name="valueList">List of values</param>
    /// <param name="cultureInfo">Culture info</param>
    public TextValue(string[] valueList, CultureInfo cultureInfo)
    {
      if (valueList == null)
      {
        throw new ArgumentNullException("ValueList cannot be null");
      }

      _value = valueList;
      _serializableCultureInfo = new SerializableCultureInfo(cultureInfo);
    }

    /// <summary>
    /// Initializes a new instance of the TextValue class, using the specified list of values
    /// </summary>
    /// <param name="valuesList">List of TextValues</param>
    public TextValue(TextValue[] valuesList)
    {
      foreach (TextValue value in valuesList)
      {
        if (value != null)
        {
          if (_value == null)
          {
            _value = new string[0];
          }

          var oldLength = _value.Length;
          Array.Resize(ref _value, oldLength + value._value.Length);
          Array.Copy(value._value, 0, _value, oldLength, value._value.Length);
        }
      }

      if (_value == null)
      {
        _value = new string[0];
      }

      if (valuesList.Length > 0 && valuesList[0] != null)
      {
        _serializableCultureInfo = new SerializableCultureInfo(valuesList[0].CultureInfo);
      }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TextValue"/> class using an array of double values
    /// </summary>
    /// <param name="values">Array of double values</param>
    /// <remarks>The culture-info is assumed to be invariant.</remarks>
    public TextValue(double[] values)
    {
      _value = Array.ConvertAll(values, (double v) => v.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Converts a sequence of values to TextValue using the specified Converter and culture info
    /// </summary>
    /// <typeparam name="T">Type of the values to convert</typeparam>
    /// <param name="values">Values to convert</param>
    /// <param name="convertToString">Converter function</param>
    /// <param name="cultureInfo">Culture info</param>
    /// <returns>New TextValue</returns>
    public static TextValue From<T>(IEnumerable<T> values, ConvertToString<T> convertToString, CultureInfo cultureInfo)
    {
      List<string> strings = new List<string>();
      foreach (T value in values)
      {
        strings.Add(convertToString(value));
      }

      return new TextValue(strings.ToArray(), cultureInfo);
    }

    private TextValue(SerializationInfo info, StreamingContext context)
    {
      if (info.CanGetValue("_value", typeof(string[])))
      {
        _value = (string[])info.GetValue("_value", typeof(string[]));
      }
      else
      {
        _value = new[] { info.GetString("_value") };
      }

      _serializableCultureInfo = info.Get<SerializableCultureInfo>("_cultureInfo");
    }

    /// <summary>
    /// Interface method used to serialize the text value class
    /// </summary>
    /// <param name="info">Where to store serialized data</param>
    /// <param name="context">Serialization context</param>
    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      info.AddValue("_value", _value);
      info.AddValue("_cultureInfo", _serializableCultureInfo);
    }

    /// <summary>
    /// Gets the culture info
    /// </summary>
    [Browsable(false)]
    public CultureInfo CultureInfo
    {
      get { return _serializableCultureInfo.GetCultureInfo(); }
    }

    /// <summary>
    /// Gets the value at the specified index
    /// </summary>
    /// <param name="index">Index of desired value</param>
    /// <returns>Value at the specified index</returns>
    public TextValue this[int index]
    {
      get { return this[(uint)index]; }
    }

    /// <summary>
    /// Gets the value at the specified index
    /// </summary>
    /// <param name="index">Index of desired value</param>
    /// <returns>Value at the specified index</returns>
    public TextValue this[uint index]
    {
      get { return _value[index] == null ? null : new TextValue(_value[index], CultureInfo); }
    }


    /// <summary>
    /// Gets the number of elements
    /// </summary>
    /// <remarks>Based on the size of the array/list this TextValue class represents</remarks>
    public int ElementCount
    {
      get { return _value.Length; }
    }

    /// <summary>
    /// Gets the elements stored by this TextValue class as an array
    /// </summary>
    public TextValue[] Elements
    {
      get
      {
        return Array.ConvertAll(_value, value =>
          {
            return value == null ? null : new TextValue(value, CultureInfo);
          });
      }
    }

    /// <summary>
    /// Converts the specified text value (index [0]) to a string
    /// </summary>
    /// <returns>The string representation of this value</returns>
    public string AsString()
    {
      return ToString();
    }

    /// <summary>
    /// Convert the specified text value (index [0]) into a standard bool value
    /// </summary>
    /// <returns>A boolean that represents what is stored by this TextValue object</returns>
    public bool AsBoolean()
    {
      bool boolValue;
      if (bool.TryParse(_value[0], out boolValue))
      {
        return boolValue;
      }

      float f;
      if (float.TryParse(_value[0], out f))
      {
        return !(Math.Abs(f) < Single.Epsilon);
      }

      throw new FormatException();
    }

    /// <summary>
    /// Convert the specified text value to a TimeSpan
    /// </summary>
    /// <returns>A TimeSpan instance representing the value of this object</returns>
    public TimeSpan AsTimeSpan()
    {
      TextValue[] elements = Elements;
      if (elements.Length == 2)
      {
        return TimeSpan.FromSeconds(elements[0].AsDouble() + (elements[1].AsDouble() / 1000.0d));
      }
      else
      {
        return TimeSpan.Parse(_value[0]);
      }
    }

    /// <summary>
    /// Converts the specified text value (index [0]) into an sbyte
    /// </summary>
    /// <returns>An sbyte that represents this object's value</returns>
    public sbyte AsSByte()
    {
      return sbyte.Parse(_value[0], CultureInfo);
    }

    /// <summary>
    /// Converts the specified text value (index [0]) into a short
    /// </summary>
    /// <returns>A short that represents this object's value</returns>
    public short AsShort()
    {
      return short.Parse(_value[0], CultureInfo);
    }

    /// <summary>
    /// Converts the specified text value (index [0]) into an int
    /// </summary>
    /// <returns>An int that represents this object's value</returns>
    public int AsInt()
    {
      return int.Parse(_value[0], CultureInfo);
    }

    /// <summary>
    /// Converts the specified text value (index [0]) into a long
    /// </summary>
    /// <returns>A long that represents this object's value</returns>
    public long AsLong()
    {
      return long.Parse(_value[0], CultureInfo);
    }

    /// <summary>
    /// Converts the specified text value (index [0]) into a byte
    /// </summary>
    /// <returns>A byte that represents this object's value</returns>
    // The signed routines above may be used for writing data; for reading, the unsigned routines
    // cover those cases where the min value is defined as zero and the max value is bigger
    // than the max signed number
    public byte AsByte()
    {
      return byte.Parse(_value[0], CultureInfo);
    }

    /// <summary>
    /// Converts the specified text value (index [0]) into a ushort
    /// </summary>
    /// <returns>An ushort that represents this object's value</returns>
    public ushort AsUShort()
    {
      return ushort.Parse(_value[0], CultureInfo);
    }

    /// <summary>
    /// Converts the specified text value (index [0]) into a uint
    /// </summary>
    /// <returns>An uint that represents this object's value</returns>
    public uint AsUInt()
    {
      return uint.Parse(_value[0], CultureInfo);
    }

    /// <summary>
    /// Converts the specified text value (index [0]) into a ulong
    /// </summary>
    /// <returns>A ulong that represents this object's value</returns>
    public ulong AsULong()
    {
      return ulong.Parse(_value[0], CultureInfo);
    }

    /// <summary>
    /// Converts the specified text value (index [0]) into a float
    /// </summary>
    /// <returns>A float that represents this object's value</returns>
    public float AsFloat()
    {
      return float.Parse(_value[0], CultureInfo);
    }

    /// <summary>
    /// Converts the specified text value (index [0]) into a double
    /// </summary>
    /// <returns>A double that represents this object's value</returns>
    public double AsDouble()
    {
      return double.Parse(_value[0], CultureInfo);
    }

    /// <summary>
    /// Converts the specified text value (index [0]) into a decimal
    /// </summary>
    /// <returns>A decimal that represents this object's value</returns>
    public decimal AsDecimal()
    {
      return decimal.Parse(_value[0], CultureInfo);
    }

    /// <summary>
    /// Converts the specified text value (index [0]) into a Datetime
    /// </summary>
    /// <returns>A Datetime that represents this object's value</returns>
    public DateTime AsDateTime()
    {
      return DateTime.Parse(_value[0], CultureInfo.DateTimeFormat);
    }

    /// <summary>
    /// Gets a value indicating whether this TextValue can parse as a double
    /// </summary>
    public bool IsNumeric
    {
      get
      {
        if (_value.Length != 1)
        {
          return false;
        }

        double result;
        return double.TryParse(
             _value[0],
             NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowThousands | NumberStyles.AllowTrailingWhite,
             CultureInfo,
             out result);
      }
    }


    /// <summary>
    /// Gets the set of values that match a given regular expression
    /// </summary>
    /// <param name="regex">Regular expression to test values against</param>
    /// <returns>
    /// Array of strings of the values that match the given regular expression
    /// </returns>
    public string[] GetMatches(Regex regex)
    {
      List<string> values = new List<string>();
      foreach (string value in _value)
      {
        if (regex.IsMatch(value))
        {
          values.Add(value);
        }
      }

      return values.ToArray();
    }

    /// <summary>
    /// Override of ToString method
    /// </summary>
    /// <returns>
    /// A space-delimited string of values, concatenated together. If the value consists of a single element, then
    /// this return value will be the string value stored within index [0] of the underlying array.
    /// </returns>
    public override string ToString()
    {
      return string.Join(" ", _value);
    }

    /// <summary>
    /// Override of GetHashCode method
    /// </summary>
    /// <returns>GetHashCode</returns>
    public override int GetHashCode()
    {
      int hash = 0;
      foreach (string value in _value)
      {
        hash = hash * 31 + (value == null ? 0 : value.GetHashCode());
      }

      return hash;
    }

    /// <summary>
    /// Override of Equals method
    /// </summary>
    /// <param name="obj">Object to compare</param>
    /// <returns>Bool indicating whether this and the specified object are equal to each other</returns>
    public override bool Equals(object obj)
    {
      TextValue other = obj as TextValue;
      if (other == null || !CultureInfo.Equals(other.CultureInfo) || _value.Length != other._value.Length)
      {
        return false;
      }

      bool result = true;
      for (int i = 0; i < _value.Length && result; i++)
      {
        if (_value[i] == null && other._value[i] != null)
        {
          return false;
        }
        else if (_value[i] != null && other._value[i] == null)
        {
          return false;
        }
        else if (_value[i] != null && !_value[i].Equals(other._value[i]))
        {
          return false;
        }
      }

      return result;
    }
  }
}
