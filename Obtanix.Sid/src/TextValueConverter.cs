using System;
using System.ComponentModel;
using System.Globalization;

namespace Obtanix.Sid
{
  /// <summary>
  /// Class used to convert TextValue class object to other primitive types
  /// </summary>
  public class TextValueConverter : TypeConverter
  {
    /// <summary>
    /// Determines whether this converter can convert an object of the given
    /// type to the type of this converter, using the specified context.
    /// </summary>
    /// <param name="context">Context</param>
    /// <param name="destinationType">Type to test for</param>
    /// <returns>Whether this converter can be used to convert this class to the specified type</returns>
    public override bool CanConvertTo(ITypeDescriptorContext? context, Type? destinationType)
    {
      return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
    }

    /// <summary>
    /// Converter, using the specified context, culture information and destination type, to convert the 
    /// type of this converter to the specified type
    /// </summary>
    /// <param name="context">Context</param>
    /// <param name="culture">Culture Info</param>
    /// <param name="value">Value</param>
    /// <param name="destinationType">Destination type</param>
    /// <returns>Converted value</returns>
    public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo culture, object value, Type? destinationType)
    {
      if (destinationType == typeof(string) && value?.GetType() == typeof(TextValue))
      {
        return ((TextValue)value).AsString();
      }

      return base.ConvertTo(context, culture, value, destinationType);
    }

    /// <summary>
    /// Determines whether this converter can convert an object of the given type to the type
    /// of this converter, using the specified context.
    /// </summary>
    /// <param name="context">Context</param>
    /// <param name="sourceType">Type to test for</param>
    /// <returns>Indication of whether or not the conversion can take place</returns>
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type? sourceType)
    {
      return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
    }

    /// <summary>
    /// Converts the given object, using the specified context and culture information, to the type of this converter
    /// </summary>
    /// <param name="context">Context</param>
    /// <param name="culture">Culture Info</param>
    /// <param name="value">Value</param>
    /// <returns>Converted value</returns>
    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object? value)
    {
      string? valueAsString = value as string;
      if (valueAsString == null)
      {
        return base.ConvertFrom(context, culture, value);
      }
      else if (!string.IsNullOrEmpty(valueAsString))
      {
        return new TextValue(valueAsString, culture);
      }

      return null;
    }

    /// <summary>
    /// Determines whether changing a value on this object should require a call to create an
    /// instance of the type that this TypeConverter is associated with
    /// </summary>
    /// <param name="context">Context</param>
    /// <returns>Indicates if recreating this object is necessary</returns>
    public override bool GetCreateInstanceSupported(ITypeDescriptorContext? context)
    {
      return false;
    }

    /// <summary>
    /// Indicates whether this object supports getting properties using the specified context
    /// </summary>
    /// <param name="context">Context</param>
    /// <returns>Indication of whether properties are supported</returns>
    public override bool GetPropertiesSupported(ITypeDescriptorContext? context)
    {
      return false;
    }
  }
}
