/*
 * Format descriptor for numbers with arithmetic; each operation takes a TextValue, a number format
 * and a culture and returns formatted text.
 */
using System.Globalization;

namespace Obtanix.Sid.Descriptors
{
  public interface INumericDescriptor : IFormatDescriptor
  {
    /// <summary>
    /// Increment and Decrement take a percentage step, while the other four take a second TextValue
    /// operand.
    /// </summary>
    string Increment(TextValue value, string numberFormat, CultureInfo cultureInfo, uint incrementPercentage);
    string Decrement(TextValue value, string numberFormat, CultureInfo cultureInfo, uint decrementPercentage);
    string Add(TextValue value, string numberFormat, CultureInfo cultureInfo, TextValue addValue);
    string Subtract(TextValue value, string numberFormat, CultureInfo cultureInfo, TextValue subtractValue);
    string Multiply(TextValue value, string numberFormat, CultureInfo cultureInfo, TextValue multiplyValue);
    string Divide(TextValue value, string numberFormat, CultureInfo cultureInfo, TextValue divideValue);
    uint MaximumPercentageChange { get; set; }
  }
}
