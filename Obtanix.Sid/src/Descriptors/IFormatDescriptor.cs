/*
 * Data type descriptor that renders values as text, from a TextValue with a format string or from
 * an IFormattable with a culture.
 */
using System;
using System.Globalization;

namespace Obtanix.Sid.Descriptors
{
  public interface IFormatDescriptor : IDataTypeDescriptor
  {
    string Format(TextValue value, string numberFormat, IFormatProvider provider);
    String FormatValue(IFormattable value, CultureInfo cultureInfo);
  }
}
