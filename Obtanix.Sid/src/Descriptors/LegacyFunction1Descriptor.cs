/*
 * Builds a descriptor for a function from a SID XML function node. The node needs a Name
 * attribute, at least one invoke data item and at least one result data item, and may also have
 * parameter data items. Parse wraps the constructor and adds the result to a table keyed by name;
 * if the constructor throws FormatException, the function is traced and left out. Each child
 * element is handed to DataItemParser, which fills one of three hashtables. The first value taken
 * from the invoke table and from the result table becomes the descriptor for that role.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Xml;

namespace Obtanix.Sid.Descriptors
{
    [Serializable]
    public class LegacyFunction1Descriptor : IFunctionDescriptor, IParameterDescriptor
   {
      /// <summary>
      /// Only FormatException is caught, so a malformed definition is skipped. Hashtable.Add throws
      /// ArgumentException on a duplicate name, and that exception still reaches the caller.
      /// </summary>
      public static void Parse(int schemaVersion,XmlNode functionNode, Hashtable functionDescriptors)
      {
         try
         {
            LegacyFunction1Descriptor functionDescriptor = new LegacyFunction1Descriptor(schemaVersion, functionNode);

            functionDescriptors.Add(functionDescriptor.Name, functionDescriptor);
         }
         catch (FormatException ex)
         {
            Trace.WriteLine("FormatException in LegacyFunction1Descriptor: " + ex.Message);
         }
      }

      public LegacyFunction1Descriptor(int schemaVersion, XmlNode functionNode)
      {
         Hashtable invokeDataItems = new Hashtable();
         Hashtable resultDataItems = new Hashtable();
         _parameterDescriptors = new Hashtable();

         foreach (XmlNode attrNode in functionNode.Attributes)
         {
            if (attrNode.Name.Equals("Name"))
            {
               _name = new ParameterName(attrNode.Value);
               continue;
            }
            // Attributes are read in document order, so _name may still be null here and will then
            // show as empty in the message.
            Trace.WriteLine(string.Format("Unexpected attribute ({0}) in LegacyFunction1 ({1}) in SID file.", attrNode.Name, _name), "SID Parser");
         }

         foreach (XmlNode childNode in functionNode.ChildNodes)
         {
            if (childNode.Name.Equals("InvokeDataItem"))
            {
               // DataItemParser stores what it parses in the hashtable it is given; that table is
               // what routes the item to the invoke, result or parameter role.
               new DataItemParser(schemaVersion,childNode, null, invokeDataItems, null, true).ParseDataItem();
               continue;
            }
            if (childNode.Name.Equals("ResultDataItem"))
            {
               new DataItemParser(schemaVersion,childNode, null, resultDataItems, null, true).ParseDataItem();
               continue;
            }
            if (childNode.Name.Equals("ParameterDataItem"))
            {
               new DataItemParser(schemaVersion,childNode, null, _parameterDescriptors, null, true).ParseDataItem();
               continue;
            }

            Trace.WriteLine(string.Format("Unexpected child node ({0}) in LegacyFunction1 ({1}) in SID file.", childNode.Name, _name), "SID Parser");
         }

         // The check runs only after both loops, so the order of attributes and children in the
         // XML does not affect validation.
         if (_name == null || invokeDataItems.Count < 1 || resultDataItems.Count < 1)
         {
            Trace.WriteLine(string.Format("Missing attribute(s) in LegacyFunction1 definition for {0} in SID file.", _name), "SID Parser");
            throw new FormatException(string.Format("Missing attribute(s) in LegacyFunction1 definition for {0} in SID file.", _name));
         }

         // MoveNext cannot fail here because the count was checked above. Hashtable order is
         // unspecified, so if several InvokeDataItem children exist, document order does not
         // decide which one is used. The cast requires the stored value to be a
         // ParameterDescriptor.
         IEnumerator enumerator = invokeDataItems.Values.GetEnumerator();
         enumerator.MoveNext();
         _invokeParameterDescriptor = (ParameterDescriptor)enumerator.Current;

         enumerator = resultDataItems.Values.GetEnumerator();
         enumerator.MoveNext();
         _resultParameterDescriptor = (ParameterDescriptor)enumerator.Current;
      }

      /// <summary>
      /// Builds the descriptor without any validation. The dictionary reference is kept as given,
      /// not copied.
      /// </summary>
      public LegacyFunction1Descriptor(string name, ParameterDescriptor invokeParameterDescriptor, ParameterDescriptor resultParameterDescriptor, IDictionary parameterDescriptors)
      {
         _name = new ParameterName(name);
         _invokeParameterDescriptor = invokeParameterDescriptor;
         _resultParameterDescriptor = resultParameterDescriptor;
         _parameterDescriptors = parameterDescriptors;
      }


      #region IFunctionDescriptor Members

      public ParameterName Name
      {
         get
         {
            return _name;
         }
      }

      public bool SupportsTextSearch
      {
         get { return false; }
      }

      public bool IsHidden
      {
          // Visibility follows the invoke data item, so the invoke descriptor must be non-null
          // before this property is read.
          get { return _invokeParameterDescriptor.IsHidden; }
      }

      public ParameterDescriptor InvokeParameterDescriptor
      {
         get
         {
            return _invokeParameterDescriptor;
         }
      }

      public ParameterDescriptor ResultParameterDescriptor 
      { 
         get 
         { 
            return _resultParameterDescriptor; 
         } 
      }

      public IDictionary ParameterDescriptors 
      { 
         get 
         { 
            return _parameterDescriptors; 
         } 
      }
      #endregion

      /// <summary>
      /// These fields are static, so they are shared by every instance; changing one changes it for
      /// all users of the type. InvokeReadyValue and InProgressValue hold the same number.
      /// </summary>
      public static string InvokeValue = "1";
      public static uint InvokeReadyValue = 0u;
      public static uint InProgressValue = 0u;
      public static uint ReadyValue = 1u;
      public static uint ErrorValue = 2u;

      private ParameterName _name;
      private ParameterDescriptor _invokeParameterDescriptor;
      private ParameterDescriptor _resultParameterDescriptor;
      private IDictionary _parameterDescriptors;
   }
}
