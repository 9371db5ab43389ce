/*
 * Data type descriptor whose text values convert to one IConvertible primitive.
 */
using System;

namespace Obtanix.Sid.Descriptors
{
  public interface IBasicDataTypeDescriptor : IDataTypeDescriptor
  {
    IConvertible ConvertToPrimitive(TextValue value);
  }
}
