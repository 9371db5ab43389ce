/*
 * Builds a descriptor for a function from a SID XML node that has a Name attribute and at least
 * one invoke data item. Parse wraps the constructor, adds the result to a table keyed by name, and
 * drops definitions that fail with FormatException after tracing them. Only InvokeDataItem
 * children are parsed, through DataItemParser into a local hashtable. Any other child is traced
 * and ignored.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Xml;

namespace Obtanix.Sid.Descriptors
{
   [Serializable]
    public class LegacyFunction2Descriptor : IFunctionDescriptor, IParameterDescriptor
   {
      /// <summary>
      /// A duplicate name makes Hashtable.Add throw ArgumentException, which is not caught here;
      /// only FormatException from the constructor is absorbed.
      /// </summary>
      public static void Parse(int schemaVersion, XmlNode functionNode, Hashtable functionDescriptors)
      {
         try
         {
            LegacyFunction2Descriptor functionDescriptor = new LegacyFunction2Descriptor(schemaVersion, functionNode);

            functionDescriptors.Add(functionDescriptor.Name, functionDescriptor);
         }
         catch (FormatException ex)
         {
            Trace.WriteLine("FormatException in LegacyFunction2Descriptor: " + ex.Message);
         }
      }

      public LegacyFunction2Descriptor(int schemaVersion, XmlNode functionNode)
      {
         Hashtable invokeDataItems = new Hashtable();

         foreach (XmlNode attrNode in functionNode.Attributes)
         {
            if (attrNode.Name.Equals("Name"))
            {
               _name = new ParameterName(attrNode.Value);
               continue;
            }
            Trace.WriteLine(string.Format("Unexpected attribute ({0}) in LegacyFunction2 ({1}) in SID file.", attrNode.Name, _name), "SID Parser");
         }

         foreach (XmlNode childNode in functionNode.ChildNodes)
         {
            if (childNode.Name.Equals("InvokeDataItem"))
            {
               new DataItemParser(schemaVersion, childNode, null, invokeDataItems, null, true).ParseDataItem();
               continue;
            }

            Trace.WriteLine(string.Format("Unexpected child node ({0}) in LegacyFunction2 ({1}) in SID file.", childNode.Name, _name), "SID Parser");
         }

         // Validation runs after all attributes and children are read, so their order in the XML
         // does not matter.
         if (_name == null || invokeDataItems.Count < 1)
         {
            Trace.WriteLine(string.Format("Missing attribute(s) in LegacyFunction2 definition for {0} in SID file.", _name), "SID Parser");
            throw new FormatException(string.Format("Missing attribute(s) in LegacyFunction2 definition for {0} in SID file.", _name));
         }

         // The count check above guarantees MoveNext succeeds. With several invoke items,
         // Hashtable order, not document order, decides which one is kept.
         IEnumerator enumerator = invokeDataItems.Values.GetEnumerator();
         enumerator.MoveNext();
         _invokeParameterDescriptor = (ParameterDescriptor)enumerator.Current;
      }

      /// <summary>
      /// Builds the descriptor without validation, so a null invoke descriptor is accepted here but
      /// makes IsHidden throw later.
      /// </summary>
      public LegacyFunction2Descriptor(string name, ParameterDescriptor invokeParameterDescriptor)
      {
         _name = new ParameterName(name);
         _invokeParameterDescriptor = invokeParameterDescriptor;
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
          get { return _invokeParameterDescriptor.IsHidden; }
      }

      public ParameterDescriptor InvokeParameterDescriptor
      {
         get
         {
            return _invokeParameterDescriptor;
         }
      }

      #endregion

      /// <summary>
      /// These static values are shared by every instance and are signed: -2 and -1.
      /// </summary>
      public static int ReadyValue = -2;
      public static int ErrorValue = -1;

      private ParameterName _name;
      private ParameterDescriptor _invokeParameterDescriptor;
   }
}
