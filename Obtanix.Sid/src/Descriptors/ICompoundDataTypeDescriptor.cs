/*
 * Data type descriptor whose text values convert to an array of IConvertible primitives.
 */
using System;

namespace Obtanix.Sid.Descriptors
{
  public interface ICompoundDataTypeDescriptor : IDataTypeDescriptor
  {
    IConvertible[] ConvertToPrimitive(TextValue value);
  }
}
