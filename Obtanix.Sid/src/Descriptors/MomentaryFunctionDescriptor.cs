/*
 * Builds a momentary function descriptor, either from a SID XML node or from explicit values; a
 * parameterless constructor serves Json.NET. The XML constructor reads the Name, DefaultValue,
 * InvokeValue and TimeoutTime attributes and parses InvokeDataItem children with DataItemParser.
 * For boolean functions it derives a missing default from the invoke value, then calls Validate.
 * Validate throws FormatException through ThrowFormatException, and Parse catches that exception,
 * traces it and leaves the function out.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Xml;
using Newtonsoft.Json;

namespace Obtanix.Sid.Descriptors
{
    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class MomentaryFunctionDescriptor : IFunctionDescriptor, IParameterDescriptor
   {
      /// <summary>
      /// Only FormatException is absorbed. Whether a duplicate name throws depends on the
      /// IDictionary implementation that is passed in.
      /// </summary>
      public static void Parse(int schemaVersion, XmlNode functionNode, IDictionary functionDescriptors, IDictionary enumerationDescriptors)
      {
         try
         {
            MomentaryFunctionDescriptor functionDescriptor = new MomentaryFunctionDescriptor(schemaVersion, functionNode, enumerationDescriptors);

            functionDescriptors.Add(functionDescriptor.Name, functionDescriptor);
         }
         catch (FormatException ex)
         {
            Trace.WriteLine("FormatException in MomentaryFunctionDescriptor: " + ex.Message);
         }
      }

      public MomentaryFunctionDescriptor(int schemaVersion, XmlNode functionNode, IDictionary enumerationDescriptors)
      {
         Hashtable invokeDataItems = new Hashtable();

         foreach (XmlNode attrNode in functionNode.Attributes)
         {
            if (attrNode.Name.Equals("Name"))
            {
               _name = new ParameterName(attrNode.Value);
            }
            else if (attrNode.Name.Equals("DefaultValue"))
            {
               _defaultValue = attrNode.Value;
            }
            else if (attrNode.Name.Equals("InvokeValue"))
            {
               _invokeValue = attrNode.Value;
            }
            else if (attrNode.Name.Equals("TimeoutTime"))
            {
               // XmlConvert.ToSingle throws FormatException on malformed text, so a bad timeout
               // drops the function through Parse.
               _timeoutTime = XmlConvert.ToSingle(attrNode.Value);
            }
            else
            {
               Trace.WriteLine(string.Format("Unexpected attribute ({0}) in Function ({1}) in SID file.", attrNode.Name, _name), "SID Parser");
            }
         }

         foreach (XmlNode childNode in functionNode.ChildNodes)
         {
            if (childNode.Name.Equals("InvokeDataItem"))
            {
               new DataItemParser(schemaVersion, childNode, null, invokeDataItems, enumerationDescriptors, true).ParseDataItem();
            }
            else
            {
               Trace.WriteLine(string.Format("Unexpected child node ({0}) in Function ({1}) in SID file.", childNode.Name, _name), "SID Parser");
            }
         }
         // Exactly one invoke item is required. With zero or several, _invokeParameterDescriptor
         // stays null and Validate rejects the function.
         if (invokeDataItems.Count == 1)
         {
             IEnumerator enumerator = invokeDataItems.Values.GetEnumerator();
             enumerator.MoveNext();
             _invokeParameterDescriptor = (ParameterDescriptor)enumerator.Current;

             // a lot of momentary functions don't declare their default values, because
             // they usually default to false. some (like flash) do default to true, and HAVE to declare
             // that, because we don't want users to be able to set the function to false when it's
             // first ready to be called.
             // so, if the declaration is missing, and this is a boolean function thats ready when the 
             // arguments are false, make the default argument false.
             if(_defaultValue == null && _invokeValue != null)
             {
                 if(_invokeParameterDescriptor.DataTypeDescriptor is BooleanDescriptor)
                     _defaultValue = XmlConvert.ToString(! XmlConvert.ToBoolean(_invokeValue));
             }
         }

         // Validate runs only on the XML path; the other constructors build descriptors without
         // these checks.
         Validate();
      }

      [JsonConstructor]
      public MomentaryFunctionDescriptor()
      {
      }

      /// <summary>
      /// timeoutSeconds is stored as given. Validate is not called, so zero, negative or unparsable
      /// values are accepted here.
      /// </summary>
      public MomentaryFunctionDescriptor(string name, ParameterDescriptor invokeParameterDescriptor, string defaultValue, string invokeValue, float timeoutSeconds)
      {
         _name = new ParameterName(name);
         _timeoutTime = timeoutSeconds;
         _invokeParameterDescriptor = invokeParameterDescriptor;
         _invokeValue = invokeValue;
         _defaultValue = defaultValue;
      }


      #region IFunctionDescriptor Members

      public ParameterName Name
      {
         get
         {
            return _name;
         }
      }

      public ParameterDescriptor InvokeParameterDescriptor
      {
         get
         {
            return _invokeParameterDescriptor;
         }
      }

      public string DefaultValue
      {
         get { return _defaultValue; }
      }

      public string InvokeValue
      {
         get { return _invokeValue; }
      }

      public float TimeoutTime
      {
         get { return _timeoutTime; }
      }

      public bool SupportsTextSearch
      {
         get { return false; }
      }

      public bool IsHidden
      {
          get { return _invokeParameterDescriptor.IsHidden; }
      }

      #endregion

      /// <summary>
      /// Requires a name, an invoke descriptor, an invoke value and a positive timeout. Boolean
      /// functions must have both values parse as xs:boolean, and others must parse as Int32. A
      /// non-boolean function without a DefaultValue therefore fails, because the null default
      /// cannot be parsed and every parse failure is turned into FormatException.
      /// </summary>
      void Validate()
      {
         if (_name == null
             ||_invokeParameterDescriptor == null
             || _invokeValue == null
             || _timeoutTime <= 0)
         {
            ThrowFormatException();
         }
         try
         {
            if (_invokeParameterDescriptor.DataTypeDescriptor is BooleanDescriptor)
            {
               XmlConvert.ToBoolean(_defaultValue);
               XmlConvert.ToBoolean(_invokeValue);
            }
            else
            {
               int dummy = XmlConvert.ToInt32(_defaultValue);
               dummy = XmlConvert.ToInt32(_invokeValue);
            }
         }
         catch (Exception)
         {
            ThrowFormatException();
         }
      }

      /// <summary>
      /// Always throws, after writing the same message to the trace.
      /// </summary>
      void ThrowFormatException()
      {
         string s = string.Format("Missing/invalid attribute in Function definition for {0} in SID file.", _name);
         Trace.WriteLine(s, "SID Parser");
         throw new FormatException(s);
      }

      /// <summary>
      /// Json.NET fills these fields directly, bypassing Validate, so any property missing from the
      /// JSON keeps the initializer value (null or 0).
      /// </summary>
      [JsonProperty(PropertyName = "Name")]
      ParameterName _name = null;
      [JsonProperty(PropertyName = "InvokeParameterDescriptor")]
      ParameterDescriptor _invokeParameterDescriptor = null;
      [JsonProperty(PropertyName = "InvokeValue")]
      string _invokeValue = null;
      [JsonProperty(PropertyName = "DefaultValue")]
      string _defaultValue = null;
      [JsonProperty(PropertyName = "TimeoutTime")]
      float _timeoutTime = 0;
   }
}
