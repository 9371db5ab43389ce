using Newtonsoft.Json;

using System;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
  [JsonObject(MemberSerialization.OptIn)]
  public interface IDataTypeDescriptor
  {
    RangeLimitDescriptor DefaultMinimumRangeLimit();
    RangeLimitDescriptor DefaultMaximumRangeLimit();
    bool CanParse(TextValue inputValue);
    bool IsPartialInputValid(TextValue inputValue);
    /// <summary>
    /// Edit's whether <paramref name="minimum"/> and <paramref name="maximum"/> RangeLimitDecriptors fall outside
    /// of the range limits defined in this data type.  
    /// </summary>
    /// <param name="minimum"></param>
    /// <param name="maximum"></param>
    /// <returns>True if the specified limits fall outside of the default limits.  False otherwise</returns>
    bool IsRangeConstrained(RangeLimitDescriptor minimum, RangeLimitDescriptor maximum);
    
    void WriteValueToStream(TextValue value, DataStream dataStream);
    TextValue ReadValueFromStream(DataStream dataStream);
    void WriteServlinkTypeIdToStream(DataStream dataStream);
    int Compare(TextValue value1, TextValue value2);
    int ByteCount { get; }
    TextValue CreateValue(string value);
    bool SupportsTextSearch { get; }
    /// <summary>
    /// The .NET primitive type that most closely maps to the data type
    /// </summary>
    Type PrimitiveType { get; }
    /// <summary>
    /// A sample value of the primitive type
    /// </summary>
    Object PrimitiveSampleValue { get; }
  }
}
