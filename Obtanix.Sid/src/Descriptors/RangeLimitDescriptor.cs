/*
 * Describes one end of a value range in a SID data item, either as a constant TextValue or as a
 * reference to another parameter, together with whether the bound itself is allowed. Parse reads
 * the XML node and uses the owning element's IDataTypeDescriptor to turn the constant text into a
 * value, so the constant is checked by that type's own rules. The companion converter lets a
 * property grid show a limit as text and rebuild it from edited property values. Binary
 * serialization goes through GetObjectData and the protected constructor, while Json.NET reads and
 * writes the three private fields directly.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Serialization;
using System.Xml;
using Newtonsoft.Json;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
   /// <summary>
   /// Custom Type converter for RangeLimitDescriptor so it appears as as a complex type
   /// in the Visual Studio Property browser.  Mostly used for the App HMI's AO Config Tool.
   /// </summary>
   public class RangeLimitDescriptorConverter : ExpandableObjectConverter
   {
      /// <summary>
      /// Overriden to specify how this type is converted to another type.
      /// </summary>
      /// <param name="context">An ITypeDescriptorContext that provides the context for the conversion.  May be null.</param>
      /// <param name="destinationType">The Type to convert this to.</param>
      /// <returns>True if this converter can convert from the provided type to the destinationType, false otherwise.</returns>
      public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
      {
         // Claims conversion to string, which ConvertTo handles; every other target type is decided by
         // ExpandableObjectConverter.
         if (destinationType == typeof (string))
         {
            return true;
         }
         return base.CanConvertTo(context, destinationType);
      }

      /// <summary>
      /// Overridden to specify how this type should be converted to another type.
      /// </summary>
      /// <param name="context">An ITypeDescriptorContext that provides the context for the conversion.  May be null.</param>
      /// <param name="culture">The cultural information that the conversion should use.  Use CultureInfo.CurrentCulture if nothing else is available.</param>
      /// <param name="value">The value to convert.</param>
      /// <param name="destinationType">The Type to convert this to.</param>
      /// <returns>An object of type destinationType, or null if value was null.</returns>
      public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
      {
         // Matches the exact runtime type, so a derived class is handed to the base converter. A
         // limit with no constant shows the parameter's escaped name, or empty text if it has none;
         // one with a constant shows the constant's text, even if a parameter name is also set.
         if (destinationType == typeof (string) && value != null && value.GetType() == typeof (RangeLimitDescriptor))
         {
            RangeLimitDescriptor rangeLimit = (RangeLimitDescriptor) value;
            if (rangeLimit.ConstantValue == null)
            {
               return rangeLimit.ParameterName == null ? string.Empty : rangeLimit.ParameterName.EscapedName;
            }
            else
            {
               return rangeLimit.ConstantValue.AsString();
            }
         }
         return base.ConvertTo(context, culture, value, destinationType);
      }

      /// <summary>
      /// Method overriden to specify what types can be converted to this converter's converted type.
      /// </summary>
      /// <param name="context">An ITypeDescriptorContext that provides the context for the conversion.  May be null.</param>
      /// <param name="sourceType">The Type to convert from.</param>
      /// <returns>True if this converter can convert from the provided type to the destinationType, false otherwise.</returns>
      public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
      {
         return base.CanConvertFrom(context, sourceType);
      }

      /// <summary>
      /// Overridden to handle converting from a source type (a string) to this converter's converted type.
      /// </summary>
      /// <param name="context">An ITypeDescriptorContext that provides the context for the conversion.  May be null.</param>
      /// <param name="culture">The cultural information that the conversion should use.  Use CultureInfo.CurrentCulture if nothing else is available.</param>
      /// <param name="value">The value to convert.</param>
      /// <returns>An instance of this converter's converted type, or null if value was null.</returns>
      public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
      {
         return base.ConvertFrom(context, culture, value);
      }

      /// <summary>
      /// Overridden to create a RangeLimitDescriptor from the provided list of property values.
      /// </summary>
      /// <param name="context">An ITypeDescriptorContext allowing access to the converter.  May be null.</param>
      /// <param name="propertyValues">An IDictionary containing values for (some, all, or no) of this object's properties.</param>
      /// <returns>An initialized instance of a RangeLimitDescriptor</returns>
      public override object CreateInstance(ITypeDescriptorContext context, IDictionary propertyValues)
      {
         // All three keys must be present. A missing or null Inclusive entry cannot be unboxed to
         // bool and throws, while a null ConstantValue or ParameterName passes through because the
         // three-argument constructor does no checks.
         return new RangeLimitDescriptor((bool) propertyValues["Inclusive"], (TextValue) propertyValues["ConstantValue"],
                                         (ParameterName) propertyValues["ParameterName"]);
      }

      /// <summary>
      /// Overridden to indicate this converter can create an instance of its type from a provided set of property values.
      /// </summary>
      /// <param name="context">An ITypeDescriptorContext allowing access to the converter.  May be null.</param>
      /// <returns>True</returns>
      public override bool GetCreateInstanceSupported(ITypeDescriptorContext context)
      {
         // Returning true makes the property grid rebuild the limit through CreateInstance, which
         // it needs because ConstantValue and Inclusive have no setters.
         return true;
      }
   }

   /// <summary>
   /// Contains data to describe a single SID range limit.
   /// <para>
   /// This can either be a constant value or a parameter.
   /// </para>
   /// </summary>
   [TypeConverter(typeof(RangeLimitDescriptorConverter))]
   [Serializable]
   [JsonObject(MemberSerialization.OptIn)]
   public class RangeLimitDescriptor : ISerializable
   {
      /// <summary>
      /// Json.NET stores these fields under the same names that the converter's CreateInstance
      /// reads from its dictionary.
      /// </summary>
      [JsonProperty(PropertyName = "Inclusive")] private bool _inclusive;
      [JsonProperty(PropertyName = "ConstantValue")] private TextValue _value;
      [JsonProperty(PropertyName = "ParameterName")] private ParameterName _parameterName;

      // For serialization to JSON.
      [JsonConstructor]
      private RangeLimitDescriptor() {}

      /// <summary>
      /// Parses a SID fles range limit node.
      /// </summary>
      /// <param name="rangeLimitNode">The range limit node on which to operate.</param>
      /// <param name="dataItemName">The name of the parent node that is associated with this range limit.</param>
      /// <param name="dataTypeDescriptor">A DataTypeDescriptor that describes the type of the element containing this range limit.</param>
      /// <returns>An initialized RangeLimitDescriptor.</returns>
      /// <exception cref="XmlException">If an unexpected attribute type or range type node is encountered.</exception>
      public static RangeLimitDescriptor Parse(XmlNode rangeLimitNode, string dataItemName,
                                               IDataTypeDescriptor dataTypeDescriptor)
      {
         // The limit counts as inclusive unless an Inclusive attribute says otherwise.
         bool inclusive = true;
         // With no attributes the node's whole inner text is the constant. For example, a node
         // holding "100" becomes an inclusive limit whose value is whatever the data type creates
         // from "100".
         if (rangeLimitNode.Attributes.Count < 1)
         {
            return new RangeLimitDescriptor(inclusive, dataTypeDescriptor.CreateValue(rangeLimitNode.InnerText));
         }
            
         // Once the node has attributes, the value must come from a child node, so an attributed
         // node with no children is rejected.
         if (!rangeLimitNode.HasChildNodes)
         {
            throw new XmlException(string.Format("Invalid Range Limit Node in Data Item ({0}) in SID file.", dataItemName));
         }

         foreach (XmlNode node in rangeLimitNode.Attributes)
         {
            if (node.Name.Equals("Inclusive"))
            {
               // XmlConvert.ToBoolean accepts "true", "false", "1" and "0" and throws
               // FormatException on any other text.
               inclusive = XmlConvert.ToBoolean(node.Value);
            }
            else
            {
               // Unknown attributes are only traced, not rejected.
               Trace.WriteLine(string.Format("Unexpected range attribute ({0}) in Data Item ({1}) in SID file.",
                                             node,
                                             dataItemName), "SID Parser");
            }
         }

         // Only the first child node is examined, and any later children are ignored.
         if (rangeLimitNode.ChildNodes[0].Name.Equals("Constant"))
         {
            return new RangeLimitDescriptor(inclusive, dataTypeDescriptor.CreateValue(rangeLimitNode.ChildNodes[0].InnerText));
         }
         // A ParameterValue child is recognised but always rejected, so Parse never returns a
         // parameter-based limit.
         if (rangeLimitNode.ChildNodes[0].Name.Equals("ParameterValue"))
         {
            // Note: Range limits that are parameter values are not supported.
            throw new InvalidOperationException("Parameter based range limits are not supported");
         }
         throw new XmlException(string.Format("Unexpected range type node ({0}) in Data Item ({1}) in SID file.",
                                                rangeLimitNode.ChildNodes[0],
                                                dataItemName));
      }

      /// <summary>
      /// Initializes a new instance of the RangeLimitDescriptor class with a constant value.
      /// </summary>
      /// <param name="inclusive">True if the range descriptor is inclusive; false otherwise.</param>
      /// <param name="value">A TextValue containing the constant value.</param>
      public RangeLimitDescriptor(bool inclusive, TextValue value)
      {
         // This constructor guarantees a constant. ParameterName stays null, so IsConstant is
         // true.
         if (value == null)
         {
            throw new ArgumentNullException("value");
         }

         _inclusive = inclusive;
         _value = value;
      }

      /// <summary>
      /// Initializes a new instance of the RangeLimitDescriptor class with a reference to a parameter name.
      /// </summary>
      /// <param name="inclusive">True if the range descriptor is inclusive; false otherwise.</param>
      /// <param name="parameterName">A ParameterName reference to which parameter this range limit refers.</param>
      public RangeLimitDescriptor(bool inclusive, ParameterName parameterName)
      {
         // A null reference and a name whose EscapedName is null or empty are both rejected with
         // ArgumentNullException; the constant stays null, so ConstantValue reports null.
         if (parameterName == null || string.IsNullOrEmpty(parameterName.EscapedName))
         {
            throw new ArgumentNullException("parameterName");
         }
            
         _inclusive = inclusive;
         _parameterName = parameterName;
      }

      /// <summary>
      /// Constructor used to initialize a RangeLimitDescriptor containing both a constant
      /// value and a parameter name.  This is used by the App HMI's AO Configuration Tool.
      /// </summary>
      /// <param name="inclusive">True if the range descriptor is inclusive; false otherwise.</param>
      /// <param name="value">The constant value backing this RangeLimit.</param>
      /// <param name="parameterName">The name of the parameter backing this RangeLimit.</param>
      public RangeLimitDescriptor(bool inclusive, TextValue value, ParameterName parameterName)
      {
         // No argument checks are made here, so a limit may hold both a constant and a parameter
         // name, or neither. When a parameter name is set, IsConstant is false even if a constant
         // is present.
         _value = value;
         _inclusive = inclusive;
         _parameterName = parameterName;
      }

      /// <summary>
      /// Constructor that takes a SerializationInfo for deserialization
      /// </summary>
      /// <param name="info">The SerializationInfo</param>
      /// <param name="context">The StreamingContext</param>
      protected RangeLimitDescriptor(SerializationInfo info, StreamingContext context)
      {
         _parameterName = (ParameterName) info.GetValue("_parameterName", typeof (ParameterName));
         // A stream may hold _value either as a TextValue or as a plain string. The string form is
         // wrapped in a new TextValue, so both load to the same shape.
         if (info.CanGetValue("_value", typeof (TextValue)))
         {
            _value = (TextValue) info.GetValue("_value", typeof (TextValue));
         }
         else
         {
            _value = new TextValue(info.GetString("_value"));
         }
         _inclusive = info.GetBoolean("_inclusive");
      }

      /// <summary>
      /// GetObjectData method to serialize this object.
      /// </summary>
      /// <param name="info">SerializationInfo</param>
      /// <param name="context">StreamingContext</param>
      public void GetObjectData(SerializationInfo info, StreamingContext context)
      {
         // All three fields are written under their field names, with _value always stored as a
         // TextValue, the form the protected constructor tries first.
         info.AddValue("_parameterName", _parameterName);
         info.AddValue("_value", _value);
         info.AddValue("_inclusive", _inclusive);
      }

      /// <summary>
      /// The constant value if this range limit looks at a constant, or null if this range limit derives its value from a parameter.
      /// </summary>
      public TextValue ConstantValue
      {
         get { return _value; }
      }

      /// <summary>
      /// A reference to the parameter name this range limit derives its value from, or null if this range limit uses a constant value.
      /// </summary>
      [Browsable(false)]
      public ParameterName ParameterName
      {
         get { return _parameterName; }
      }

      /// <summary>
      /// True if range descriptor is inclusive; false otherwise.
      /// </summary>
      public bool Inclusive
      {
         get { return _inclusive; }
      }

      /// <summary>
      /// True if this range limit's value depends on a constant; false otherwise.
      /// </summary>
      [Browsable(false)]
      public bool IsConstant
      {
         // Decided only by the parameter name: a limit built with the three-argument constructor
         // and a non-null name counts as a parameter limit even when it also carries a constant.
         get { return (_parameterName == null); }
      }
      /// <summary>
      /// Validates that this range limit descriptor has all of its dependencies.
      /// </summary>
      /// <param name="parameterDescriptors">An IDictionary of parameterDescriptors to search for any dependencies.</param>
      /// <returns>True if this range limit descriptor has met all of its dependencies; false otherwise.</returns>
      internal bool ValidateDependencies(IDictionary parameterDescriptors)
      {
         // A constant limit depends on nothing, so it always passes.
         if (IsConstant)
         {
            return true;
         }
            
         // The ParameterName object itself is the lookup key, so a match depends on how
         // ParameterName compares when used as a dictionary key.
         return parameterDescriptors.Contains(_parameterName);
      }

      /// <summary>
      /// Indicates whether or not this object is equal to another given object.
      /// </summary>
      /// <param name="obj">The object against which to test.</param>
      /// <returns>True if obj is equal to this RangeLimitDescriptor; False otherwise.</returns>
      public override bool Equals(object obj)
      {
         RangeLimitDescriptor rangeLimit = obj as RangeLimitDescriptor;
         if (rangeLimit == null)
         {
            return false;
         }
         // The static object.Equals handles null on either side, so two limits whose constants are
         // both null are equal on that field.
         return (_inclusive == rangeLimit._inclusive && Equals(_value, rangeLimit._value) &&
                 Equals(_parameterName, rangeLimit._parameterName));
      }

      /// <summary>
      /// A suitable hash function for the Equals method.
      /// </summary>
      /// <returns>An integer to represent this type when used in a hashing algorithm.</returns>
      public override int GetHashCode()
      {
         return _inclusive.GetHashCode() ^ (_value == null ? 0 : _value.GetHashCode()) ^
                (_parameterName == null ? 0 : _parameterName.GetHashCode());
      }
   }
}
