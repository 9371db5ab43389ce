/*
 * Describes a linear scaling that maps a base parameter's value to a computed value as value ×
 * multiplier + offset, and back again. Instances come either from an XML node whose text ends with
 * the multiplier and offset, or from explicit arguments. The parameter name is optional and stays
 * null when absent. Evaluate applies the mapping, and InverseEvaluate undoes it and checks the
 * result against the base data type's default range limits.
 */
using System;
using System.Globalization;
using System.Xml;
using Newtonsoft.Json;

namespace Obtanix.Sid.Descriptors
{
  [Serializable]
  [JsonObject(MemberSerialization.OptIn)]
  public class ExpressionDescriptor
  {
    [JsonProperty(PropertyName = "ParamName")]
    private readonly ParameterName _paramName;
    [JsonProperty(PropertyName = "Multiplier")]
    private readonly double _multiplier;
    [JsonProperty(PropertyName = "Offset")]
    private readonly double _offset;

    [JsonConstructor]
    protected ExpressionDescriptor()
    {
    }

    public ExpressionDescriptor(XmlNode expressionNode)
    {
      // The text is split on single spaces: the last term is the offset, the one before it is the
      // multiplier, and everything before the multiplier is the parameter name. For "Speed 2 5"
      // the offset is 5 and the multiplier is 2. The last "2" before index 8 is at index 6, so the
      // name is "Speed". For "2 5" the name part is empty, so _paramName stays null.
      string expression = expressionNode.InnerText;
      string[] terms = expression.Split(' ');
      if ((expression == null) || (terms.Length < 2))
      {
        throw new ArgumentException("Expression contains too few terms.");
      }
      string offsetString = terms[terms.Length - 1];
      string multiplierString = terms[terms.Length - 2];
      _offset = XmlConvert.ToDouble(offsetString);
      _multiplier = XmlConvert.ToDouble(multiplierString);
      // Rejecting zero keeps the division in InverseEvaluate defined for instances built from XML.
      if (_multiplier == 0) throw new ArgumentException("Multiplier in expression cannot be zero.");
      int offsetStart = expression.LastIndexOf(offsetString);
      int paramEnd = expression.LastIndexOf(multiplierString, offsetStart - 1);
      string paramString = expression.Substring(0, paramEnd).Trim();
      if (paramString.Length > 0)
      {
        _paramName = new ParameterName(paramString);
      }
    }

    public ExpressionDescriptor(string paramName) : this(paramName, 1, 0)
    { }

    public ExpressionDescriptor(string paramName, double multiplier, double offset)
    {
      if (!string.IsNullOrEmpty(paramName))
      {
        _paramName = new ParameterName(paramName);
      }
      _multiplier = multiplier;
      _offset = offset;
    }

    public ParameterName ParameterName
    {
      get { return _paramName; }
    }

    public override bool Equals(Object obj)
    {
      // If parameter is null return false.
      if (obj == null)
      {
        return false;
      }

      // If parameter cannot be cast to ExpressionDescriptor return false.
      var p = obj as ExpressionDescriptor;
      if ((Object)p == null)
      {
        return false;
      }

      // Return true if the fields match:
      return Object.Equals(_paramName, p._paramName) && _multiplier == p._multiplier && _offset == p._offset; ;
    }

    public override int GetHashCode()
    {
      // A null name contributes 0, which matches Equals treating two null names as equal.
      return (_paramName == null ? 0 : _paramName.GetHashCode()) ^ _multiplier.GetHashCode() ^ _offset.GetHashCode();
    }

    public double Evaluate(TextValue baseValue)
    {
      return baseValue.AsDouble() * _multiplier + _offset;
    }

    public TextValue Evaluate(TextValue baseValue, string numberFormat, CultureInfo cultureInfo)
    {
      // A null or empty format falls back to round-trip "r", so the text parses back to the same
      // double.
      string format = String.IsNullOrEmpty(numberFormat) ? "r" : numberFormat;
      return new TextValue(Evaluate(baseValue).ToString(format, cultureInfo), cultureInfo);
    }

    public TextValue InverseEvaluate(TextValue computedValue, CultureInfo cultureInfo, IDataTypeDescriptor baseDataTypeDescriptor)
    {
      // Reverses Evaluate: with multiplier 2 and offset 5, a computed 25 gives (25 − 5) / 2 = 10.
      // Integer base types are rounded with Math.Round, which sends ties to even. Any result
      // outside the base type's default limits throws ArgumentOutOfRangeException.
      var result = (computedValue.AsDouble() - _offset) / _multiplier;
      var maximum = baseDataTypeDescriptor.DefaultMaximumRangeLimit().ConstantValue.AsDouble();
      var minimum = baseDataTypeDescriptor.DefaultMinimumRangeLimit().ConstantValue.AsDouble();
      if (baseDataTypeDescriptor is IntegerDescriptor)
      {
        result = Math.Round(result);
      }
      if (result < minimum || result > maximum)
      {
        throw new ArgumentOutOfRangeException();
      }

      return new TextValue(result.ToString("r", cultureInfo), cultureInfo);
    }
  }
}
