using System.Globalization;

namespace Obtanix.Sid.Descriptors
{
  public interface IArrayDescriptor : INumericDescriptor, ICompoundDataTypeDescriptor
  {
    IDataTypeDescriptor DataTypeDescriptor { get; }
    int Size { get; }
    string[] FormatValues(System.IFormattable[] values, CultureInfo cultureInfo);

    /// <summary>
    /// If set to <c>true</c> ensures that the array values are monotonic increasing
    /// when setting them into device. That is the value set is either bigger or same as the 
    /// previous value in the index
    /// </summary>
    bool IsMonotonicRestricted { get; set; }

    TextValue UserToDevice(TextValue userValue);
    TextValue DeviceToUser(TextValue deviceValue, string format, CultureInfo cultureInfo);
    IDataTypeDescriptor DeviceDataType { get;  }
    
  }
}
