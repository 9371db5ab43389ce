using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
  /// <summary>
  /// Class representing a SID object following and IDataTypeDescriptor interface
  /// </summary>
  [JsonObject(MemberSerialization.OptIn)]
  public abstract class BaseArrayDescriptor : IArrayDescriptor, ISerializable
  {
    #region Fields

    /// <summary>
    /// Mathematical expression applied to device values
    /// </summary>
    [JsonProperty(PropertyName = "Expression")]
    private ExpressionDescriptor? _expression;

    [JsonProperty(PropertyName = "IsMonotonicRestricted")]
    private bool _isMonotonicRestricted;

    // The floating-point data type of an array with an expression, made once so its settings stay
    private FloatDescriptor? _expressionDataType;

    #endregion

    #region IArrayDescriptor Members
    /// <summary>
    /// Gets the size of this descriptor type, in bytes
    /// </summary>
    public abstract int Size { get; }

    /// <summary>
    /// Gets the type of the descriptor of the items in the array. This type descriptor describes
    /// how data is represented on the device.
    /// </summary>
    /// <remarks>
    /// All arrays have <see cref="DataTypeDescriptor"/> as string arrays that must be converted to
    /// the DeviceDataType before sending to the device and converted to the DataTypeDescriptor after retrieving
    /// from the device.
    /// </remarks>
    public abstract IDataTypeDescriptor DeviceDataType { get; }

    /// <summary>
    /// Writes a value to ServLink
    /// </summary>
    /// <param name="value">Value to write</param>
    /// <param name="dataStream">Stream to write to</param>
    public void WriteValueToStream(TextValue value, DataStream dataStream)
    {
      DeviceDataType.WriteValueToStream(value, dataStream);
    }

    /// <summary>
    /// Reads a value from ServLink
    /// </summary>
    /// <param name="dataStream">Stream</param>
    /// <returns>Value read</returns>
    public TextValue ReadValueFromStream(DataStream dataStream)
    {
      return DeviceDataType.ReadValueFromStream(dataStream);
    }

    /// <summary>
    /// Not supported for arrays
    /// </summary>
    /// <param name="dataStream">Stream that data is written to</param>
    public void WriteServlinkTypeIdToStream(DataStream dataStream)
    {
      throw new NotSupportedException();
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the BaseArrayDescriptor class
    /// </summary>
    protected BaseArrayDescriptor(ExpressionDescriptor? expression, bool isMontonicrestricted)
    {
      _expression = expression;
      _isMonotonicRestricted = isMontonicrestricted;
    }

    // Required for JSON Object Serialization
    [JsonConstructor]
    public BaseArrayDescriptor() { }

    /// <summary>
    /// Deserializes subclasses of BaseArrayDescriptor
    /// </summary>
    protected BaseArrayDescriptor(SerializationInfo info, StreamingContext context)
    {
      try
      {
        _expression = (ExpressionDescriptor)info.GetValue("_expression", typeof(ExpressionDescriptor));
      }
      catch // NOTE: Added to preserve backwards compatibility
      {
      }

      try
      {
        // NOTE: This might not be initialized for sid-derived objects
        _isMonotonicRestricted = info.GetBoolean("_isMonotonicRestricted");
      }
      catch // NOTE: Added to preserve backwards compatibility
      {
      }
    }

    /// <summary>
    /// Special method overload that allows subclasses to override the serialization of the type.
    /// </summary>
    /// <param name="info">Serialization information</param>
    /// <param name="context">Serialization context</param>
    public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      info.AddValue("_expression", _expression);
      info.AddValue("_isMonotonicRestricted", _isMonotonicRestricted);
    }
    #endregion

    #region IDataTypeDescriptor

    /// <summary>
    /// Gets the size, in bytes, of the descriptor
    /// </summary>
    /// <remarks>Determined as the count of bytes as described by the DeviceDataType * the size of the array</remarks>
    [Browsable(false)]
    public int ByteCount
    {
      get
      {
        return DeviceDataType.ByteCount * Size;
      }
    }

    /// <summary>
    /// Gets the data type descriptor
    /// </summary>
    [Browsable(false)]
    public IDataTypeDescriptor DataTypeDescriptor
    {
      get
      {
        // If the item has an expression object then we assume the desired output is a floating-point
        IDataTypeDescriptor dataType;
        if (!HasExpression)
        {
          dataType = DeviceDataType;
        }
        else
        {
          dataType = _expressionDataType ??= new FloatDescriptor(FloatDescriptor.PrecisionEnum.Single);
        }

        return dataType;
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the values can return a max or min value
    /// </summary>
    public bool IsMonotonicRestricted
    {
      get
      {
        return _isMonotonicRestricted;
      }

      set
      {
        _isMonotonicRestricted = value;
      }
    }

    /// <summary>
    /// Gets the data type as a numeric descriptor type
    /// </summary>
    public INumericDescriptor DataTypeAsNumeric
    {
      get { return this.DataTypeDescriptor as INumericDescriptor; }
    }

    /// <summary>
    /// Gets a value indicating whether the reported value from the device should be changed by a mathematical relationship
    /// before being returned to the user.
    /// </summary>
    protected bool HasExpression
    {
      get { return _expression != null; }
    }

    /// <summary>
    /// Convert value from user space into device space
    /// </summary>
    /// <param name="userValue">User space value</param>
    /// <returns>Device space value</returns>
    public TextValue UserToDevice(TextValue userValue)
    {
      if (userValue == null)
      {
        return null;
      }

      if (userValue.ElementCount > 1)
      {
        return new TextValue(Array.ConvertAll(userValue.Elements, value =>
          {
            return UserToDevice(value);
          }));
      }
      else
      {
        if (!HasExpression)
        {
          return ToInvariantCulture(userValue);
        }
      }

      // NOTE: An invariant culture here may not be the best way to evaluate the inverse expression...
      return InverseEvaluateExpression(userValue, CultureInfo.InvariantCulture, DeviceDataType);
    }

    /// <summary>
    /// Convert value from device space into user space
    /// </summary>
    /// <param name="deviceValue">Device space value</param>
    /// <param name="format">Format string</param>
    /// <param name="cultureInfo">Culture info</param>
    /// <returns>User space value</returns>
    public TextValue DeviceToUser(TextValue deviceValue, string format, CultureInfo cultureInfo)
    {
      if (deviceValue == null)
      {
        return null;
      }

      if (deviceValue.ElementCount > 1)
      {
        return new TextValue(Array.ConvertAll(deviceValue.Elements, value =>
          {
            return DeviceToUser(value, format, cultureInfo);
          }));
      }
      else
      {
        if (!HasExpression)
        {
          return new TextValue(DataTypeAsNumeric.Format(deviceValue, format, cultureInfo));
        }
      }

      return EvaluateExpression(deviceValue, format, cultureInfo);
    }
    
    /// <summary>
    /// Convert value to user space in invariant culture
    /// </summary>
    /// <param name="value">value to convert</param>
    /// <param name="numberFormat">format string</param>
    /// <param name="provider">provider to used</param>
    /// <returns>converted value</returns>
    public string Format(TextValue value, string numberFormat, IFormatProvider provider)
    {
      return DataTypeAsNumeric.Format(value, numberFormat, provider);
    }

    /// <summary>
    /// Gets the formatted value using the specified culture info.
    /// </summary>
    /// <param name="value">Value to be formated</param>
    /// <param name="cultureInfo">Culture info</param>
    /// <returns>The formatted value</returns>
    public string FormatValue(IFormattable value, CultureInfo cultureInfo)
    {
      return DataTypeAsNumeric.FormatValue(value, cultureInfo);
    }

    /// <summary>
    /// Formats values using a specified culture info.
    /// </summary>
    /// <param name="values">Values</param>
    /// <param name="cultureInfo">Culture info</param>
    /// <returns>Array of values as formated strings</returns>
    public string[] FormatValues(IFormattable[] values, CultureInfo cultureInfo)
    {
      string[] ret = new string[values.Length];
      for (int i = 0; i < values.Length; i++)
      {
        ret[i] = FormatValue(values[i], cultureInfo);
      }

      return ret;
    }

    /// <summary>
    /// Gets the default minimum range limit
    /// </summary>
    public RangeLimitDescriptor DefaultMinimumRangeLimit()
    {
      return RangeLimit(DeviceDataType.DefaultMinimumRangeLimit());
    }

    /// <summary>
    /// Gets the default maximum range limit
    /// </summary>
    public RangeLimitDescriptor DefaultMaximumRangeLimit()
    {
      return RangeLimit(DeviceDataType.DefaultMaximumRangeLimit());
    }

    /// <summary>
    /// Converts a device space range limit into user space using the expression, if any.
    /// </summary>
    /// <param name="deviceRangeLimit">Device space range limit</param>
    /// <returns>Converted range limit</returns>
    private RangeLimitDescriptor RangeLimit(RangeLimitDescriptor deviceRangeLimit)
    {
      if (!HasExpression)
      {
        return deviceRangeLimit;
      }

      return new RangeLimitDescriptor(true, EvaluateExpression(deviceRangeLimit.ConstantValue, null, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Checks whether the specified value has one element or as many elements as the array, and whether each element can be parsed
    /// </summary>
    /// <param name="inputValue">Value to validate</param>
    /// <returns>A value indicating whether the specified value can be parsed.</returns>
    public bool CanParse(TextValue inputValue)
    {
      if (inputValue.ElementCount != Size && inputValue.ElementCount != 1)
      {
        return false;
      }

      foreach (TextValue element in inputValue.Elements)
      {
        if (!this.DataTypeAsNumeric.CanParse(element))
        {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Determines whether a partial input is valid for the given descriptor's input
    /// </summary>
    /// <param name="inputValue">Input value to examine</param>
    /// <returns>Bool indicating if input is a valid partial input</returns>
    public bool IsPartialInputValid(TextValue inputValue)
    {
      return DataTypeAsNumeric.IsPartialInputValid(inputValue);
    }

    /// <summary>
    /// Determines if the range limit is different than the default
    /// </summary>
    /// <param name="minimum">minimum limit</param>
    /// <param name="maximum">maximum limit</param>
    /// <returns>Bool, indicating whether either limit differs from its default</returns>
    public bool IsRangeConstrained(RangeLimitDescriptor minimum, RangeLimitDescriptor maximum)
    {
      return !DefaultMinimumRangeLimit().Equals(minimum) || !DefaultMaximumRangeLimit().Equals(maximum);
    }

    /// <summary>
    /// Compares two values using the numeric data type
    /// </summary>
    /// <param name="value1">value to compare</param>
    /// <param name="value2">value to compare</param>
    /// <returns>-1 if less, 0 if equal and 1 if greater</returns>
    public int Compare(TextValue value1, TextValue value2)
    {
      return DataTypeAsNumeric.Compare(value1, value2);
    }
    #endregion

    // Converts to invariant culture
    private TextValue ToInvariantCulture(TextValue deviceValue)
    {
      IFormattable value = (this.DeviceDataType as IBasicDataTypeDescriptor).ConvertToPrimitive(deviceValue) as IFormattable;
      return new TextValue((this.DeviceDataType as INumericDescriptor).FormatValue(value, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Creates a text value from the specified value and checks whether the value is a valid value
    /// </summary>
    /// <param name="value">The value to create a text value for.</param>
    /// <returns>The new text value made from the specified value.</returns>
    public TextValue CreateValue(string value)
    {
      TextValue textValue = TextValue.FromSpaceDelimited(value);

      if (!CanParse(textValue))
      {
        throw new ArgumentException("Invalid value");
      }

      return textValue;
    }

    /// <summary>
    /// Gets a value indicating whether supports text search
    /// </summary>
    public bool SupportsTextSearch
    {
      get { return false; }
    }

    #region IBasicDataTypeDescriptor

    /// <summary>
    /// Gets the type of the data
    /// </summary>
    public Type PrimitiveType
    {
      get
      {
        return DataTypeDescriptor.PrimitiveType;
      }
    }

    /// <summary>
    /// Gets the sample value
    /// </summary>
    public object PrimitiveSampleValue
    {
      get { return DataTypeDescriptor.PrimitiveSampleValue; }
    }

    /// <summary>
    /// Converts to internal values
    /// </summary>
    /// <param name="value">Value to convert</param>
    /// <returns>converted value</returns>
    public IConvertible[] ConvertToPrimitive(TextValue value)
    {
      if (value.ElementCount != Size)
      {
        throw new ArgumentException("Specified value does not match size of array.");
      }

      return Array.ConvertAll<TextValue, IConvertible>(value.Elements, (TextValue elementValue) =>
        {
          return DataTypeAsBasic.ConvertToPrimitive(elementValue);
        });
    }
    #endregion

    #region INumericDescriptor Members

    /// <summary>
    /// Increments value number by one percent value
    /// </summary>
    /// <param name="value">Value to increment</param>
    /// <param name="numberFormat">Number format</param>
    /// <param name="cultureInfo">Culture info</param>
    /// <param name="incrementPercentage">Incrementation percentage</param>
    /// <returns>incremented value</returns>
    public string Increment(TextValue value, string numberFormat, CultureInfo cultureInfo, uint incrementPercentage)
    {
      return DataTypeAsNumeric.Increment(value, numberFormat, cultureInfo, incrementPercentage);
    }

    /// <summary>
    /// Decrements value number by one percent value
    /// </summary>
    /// <param name="value">Value to decrement</param>
    /// <param name="numberFormat">Number format</param>
    /// <param name="cultureInfo">Culture info</param>
    /// <param name="decrementPercentage">Decrementation percentage</param>
    /// <returns>decremented value</returns>
    public string Decrement(TextValue value, string numberFormat, CultureInfo cultureInfo, uint decrementPercentage)
    {
      return DataTypeAsNumeric.Decrement(value, numberFormat, cultureInfo, decrementPercentage);
    }

    /// <summary>
    /// Adds the add value
    /// </summary>
    /// <param name="value">Value to be added upon</param>
    /// <param name="numberFormat">Number format</param>
    /// <param name="cultureInfo">Culture info</param>
    /// <param name="addValue">Value to be added</param>
    /// <returns>Resulting value</returns>
    public string Add(TextValue value, string numberFormat, CultureInfo cultureInfo, TextValue addValue)
    {
      return DataTypeAsNumeric.Add(value, numberFormat, cultureInfo, addValue);
    }

    /// <summary>
    /// Subtracts the Subtract value
    /// </summary>
    /// <param name="value">Value to be subtracted from</param>
    /// <param name="numberFormat">Number format</param>
    /// <param name="cultureInfo">Culture info</param>
    /// <param name="subtractValue">Value to be subtracted</param>
    /// <returns>Resulting value</returns>
    public string Subtract(TextValue value, string numberFormat, CultureInfo cultureInfo, TextValue subtractValue)
    {
      return DataTypeAsNumeric.Subtract(value, numberFormat, cultureInfo, subtractValue);
    }

    /// <summary>
    /// Multiplies the Multiply value
    /// </summary>
    /// <param name="value">Value to be multiplies</param>
    /// <param name="numberFormat">Number format</param>
    /// <param name="cultureInfo">Culture info</param>
    /// <param name="multiplyValue">Value to be multiplies</param>
    /// <returns>Resulting value</returns>
    public string Multiply(TextValue value, string numberFormat, CultureInfo cultureInfo, TextValue multiplyValue)
    {
      return DataTypeAsNumeric.Multiply(value, numberFormat, cultureInfo, multiplyValue);
    }

    /// <summary>
    /// Divides the Divide value
    /// </summary>
    /// <param name="value">Value to be divided</param>
    /// <param name="numberFormat">Number format</param>
    /// <param name="cultureInfo">Culture info</param>
    /// <param name="divideValue">Value to divide by</param>
    /// <returns>Resulting value</returns>
    public string Divide(TextValue value, string numberFormat, CultureInfo cultureInfo, TextValue divideValue)
    {
      return DataTypeAsNumeric.Divide(value, numberFormat, cultureInfo, divideValue);
    }

    /// <summary>
    /// Gets or sets the MaximumPercentageChange value
    /// </summary>
    public uint MaximumPercentageChange
    {
      get { return DataTypeAsNumeric.MaximumPercentageChange; }
      set { DataTypeAsNumeric.MaximumPercentageChange = value; }
    }
    #endregion

    // Returns true if we have an identical expression, false otherwise
    protected bool IsEqualExpression(BaseArrayDescriptor other)
    {
      return object.Equals(_expression, other._expression);
    }

    /// <summary>
    /// Evaluates the expression
    /// </summary>
    /// <param name="constantValue">Value to be evaluated</param>
    /// <param name="numberFormat">Number format</param>
    /// <param name="info">Culture info</param>
    /// <returns>Result of the evaluation</returns>
    protected TextValue EvaluateExpression(TextValue constantValue, string? numberFormat, CultureInfo info)
    {
      return _expression.Evaluate(constantValue, numberFormat, info);
    }

    /// <summary>
    /// Evaluates the inverse expression
    /// </summary>
    /// <param name="constantValue">Value to be inversely evaluated</param>
    /// <param name="info">Culture info</param>
    /// <param name="desc">Desc</param>
    /// <returns>Result of the inverse evaluation</returns>
    protected TextValue InverseEvaluateExpression(TextValue constantValue, CultureInfo info, IDataTypeDescriptor desc)
    {
      return _expression.InverseEvaluate(constantValue, info, desc);
    }

    private IBasicDataTypeDescriptor DataTypeAsBasic
    {
      get { return this.DataTypeDescriptor as IBasicDataTypeDescriptor; }
    }
  }
}
