using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
  /// <summary>
  /// Class that descibes a homogeneous sequence of data
  /// </summary>
  [Serializable]
  [JsonObject(MemberSerialization.OptIn)]
  public class ArrayDescriptor : BaseArrayDescriptor
  {
    /// <summary>
    /// Number of items in the array
    /// </summary>
    [JsonProperty(PropertyName = "Size")]
    private readonly int _size;

    /// <summary>
    /// Type descriptor of the items in the array
    /// </summary>
    [JsonProperty(PropertyName = "DeviceDataType")]
    private IDataTypeDescriptor _deviceDataType;

    /// <summary>
    /// Initializes a new instance of the ArrayDescriptor class
    /// </summary>
    /// <param name="dataTypeDesc">Type descriptor of items in array</param>
    /// <param name="size">Number of items in the array</param>
    /// <param name="expression">Optional expression applied to device values</param>
    public ArrayDescriptor(IDataTypeDescriptor dataTypeDesc, int size, ExpressionDescriptor? expression = null) : base(expression, false)
    {
      _deviceDataType = dataTypeDesc;
      _size = size;
    }

    // Required for JSON object serialization
    [JsonConstructor]
    public ArrayDescriptor() { }

    protected ArrayDescriptor(SerializationInfo info, StreamingContext context) : base(info, context)
    {
      _size = info.GetInt32("_size");
      _deviceDataType = (IDataTypeDescriptor)info.GetValue("_dataTypeDesc", typeof(IDataTypeDescriptor))!;
    }

    /// <summary>
    /// Overloaded method used to serialize an ArrayDescriptor object.
    /// </summary>
    /// <param name="info">Serialization information</param>
    /// <param name="context">Serialization context</param>
    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      base.GetObjectData(info, context);
      info.AddValue("_size", _size);
      info.AddValue("_dataTypeDesc", DeviceDataType);
    }

    #region IArrayDescriptor Members

    /// <summary>
    /// Gets the number of items in the array
    /// </summary>
    public override int Size
    {
      get { return _size; }
    }

    /// <summary>
    /// Gets the device data type descriptor. This is the type descriptor
    /// for individual items in the array.
    /// </summary>
    public override IDataTypeDescriptor DeviceDataType
    {
      get { return _deviceDataType; }
    }

    #endregion

    #region Object Overrides

    /// <summary>
    /// Determines if array descriptors are equal
    /// </summary>
    /// <param name="obj">ArrayDescriptor of interest</param>
    /// <returns>Bool indicating success/failure</returns>
    public override bool Equals(object? obj)
    {
      ArrayDescriptor? other = obj as ArrayDescriptor;
      if (other == null)
      {
        return false;
      }

      return this.DeviceDataType.Equals(other.DeviceDataType) && Size == other.Size && IsEqualExpression(other);
    }

    /// <summary>
    /// Overloaded method
    /// </summary>
    /// <returns>Hash code</returns>
    public override int GetHashCode()
    {
      return base.GetHashCode();
    }
    #endregion

    /// <summary>
    /// Converts values into TextValueElements if the array is based on a structure.
    /// </summary>
    /// <param name="value">TextValue set</param>
    /// <returns>Array of text value elements</returns>
    public TextValue[] ExtractValues(TextValue value)
    {

      if (!(DeviceDataType is StructureDescriptor))
      {
        return value.Elements;
      }

      StructureDescriptor structure = (StructureDescriptor)DeviceDataType;
      List<TextValue> combinedStructureValues = new List<TextValue>();

      List<TextValue> fields = new List<TextValue>();
      foreach (TextValue textValue in value.Elements)
      {
        fields.Add(textValue);
        if (fields.Count == structure.Fields.Count)
        {
          combinedStructureValues.Add(new TextValue(fields.ToArray()));
          fields.Clear();
        }
      }

      return combinedStructureValues.ToArray();
    }
  }
}
