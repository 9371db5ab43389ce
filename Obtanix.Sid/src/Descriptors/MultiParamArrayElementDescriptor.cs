/*
 * Describes one element of a multi-parameter array: its communication properties, its non-volatile
 * group id and a Float or Integer data type. The XML constructor reads a Handle attribute first
 * and then the child elements; it throws FormatException if communication properties or the data
 * type are missing, and Parse traces such failures and skips the element. Binary deserialization
 * accepts two stored layouts, while GetObjectData always writes the layout that stores the full
 * communication properties. Json.NET uses the attributed fields and the parameterless constructor.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Xml;
using Newtonsoft.Json;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class MultiParamArrayElementDescriptor : ISerializable
   {
      /// <summary>
      /// Only FormatException is caught. An OverflowException from XmlConvert.ToUInt32 on an
      /// out-of-range number is not caught and reaches the caller.
      /// </summary>
      public static void Parse(int schemaVersion, XmlNode arrayElementNode, ArrayList arrayElements)
      {
         try
         {
            arrayElements.Add(new MultiParamArrayElementDescriptor(schemaVersion, arrayElementNode));
         }
         catch (FormatException ex)
         {
            Trace.WriteLine("FormatException in MultiParamArrayElementDescriptor: " + ex.Message);
         }
      }

      public MultiParamArrayElementDescriptor(int schemaVersion, XmlNode arrayElementNode)
      {

         foreach (XmlNode attrNode in arrayElementNode.Attributes)
         {
            if (attrNode.Name.Equals("Handle"))
            {
               // Attributes are read before child nodes, so a CommunicationProperties child
               // element replaces the handle-only properties built here.
               _communicationProperties = new CommunicationProperties(XmlConvert.ToUInt32(attrNode.Value), null, null);
            }
            else
            {
               Trace.WriteLine(string.Format("Unexpected attribute ({0}) in MultiParamArrayElement in SID file.", attrNode.Name), "SID Parser");
            }
         }

         foreach (XmlNode childNode in arrayElementNode.ChildNodes)
         {
            if (childNode.Name.Equals("NonVolatileGroupId"))
            {
               // The group id is optional; it stays 0 when this element is absent.
               _nonVolatileGroupId = XmlConvert.ToUInt32(childNode.InnerText);
            }
            else if (childNode.Name.Equals("CommunicationProperties"))
            {
               _communicationProperties = CommunicationProperties.Parse(childNode);
            }
            else if (childNode.Name.Equals("Float") ||
                     childNode.Name.Equals("Integer"))
            {
               // If both Float and Integer elements appear, the one later in the document wins.
               _dataTypeDescriptor = (IBasicDataTypeDescriptor)new DataTypeParser(schemaVersion, null).ParseDataType(childNode, true);
            }
            else
            {
               Trace.WriteLine(string.Format("Unexpected child node ({0}) in MultiParamArrayElement in SID file.", childNode.Name), "SID Parser");
            }
         }

         // These checks run after both loops, so XML order does not affect them. A missing
         // NonVolatileGroupId is not an error.
         if (_communicationProperties == null )
         {
            Trace.WriteLine(string.Format("Missing CommunicationProperties in MultiParamArrayElement definition in SID file."), "SID Parser");
            throw new FormatException(string.Format("Missing CommunicationProperties in MultiParamArrayElement definition in SID file."));
         }

         if (_dataTypeDescriptor == null)
         {
            Trace.WriteLine("Missing Float or Integer element in MultiParamArrayElement definition in SID file.", "SID Parser");
            throw new FormatException("Missing Float or Integer element in MultiParamArrayElement definition in SID file.");
         }
      }

      public MultiParamArrayElementDescriptor(CommunicationProperties communicationProperties, uint nonVolatileGroupId, IDataTypeDescriptor dataTypeDescriptor)
      {
         _communicationProperties = communicationProperties;
         _nonVolatileGroupId = nonVolatileGroupId;
         _dataTypeDescriptor = dataTypeDescriptor;
      }

      // Needed for proper deserialization/serializtion to SDDF
      [JsonConstructor]
      public MultiParamArrayElementDescriptor()
      {}
      /// <summary>
      /// Accepts a stream that stores the full communication properties, or one that stores only a
      /// "_handle" value, which is wrapped in new properties with only the handle set. Both layouts
      /// must still contain "_dataTypeDescriptor" and "_nonVolatileGroupId".
      /// </summary>
      protected MultiParamArrayElementDescriptor (SerializationInfo info, StreamingContext context)
      {
         //---- pre EAM-497
         if (info.Exists("_communicationProperties"))
            _communicationProperties = (CommunicationProperties)info.GetValue("_communicationProperties", typeof(CommunicationProperties));
         else //---- EAM-497 and later
            _communicationProperties = new CommunicationProperties(info.GetUInt32("_handle"), null, null);
         _dataTypeDescriptor = (IDataTypeDescriptor)info.GetValue("_dataTypeDescriptor", typeof(IDataTypeDescriptor));
         _nonVolatileGroupId = info.GetUInt32("_nonVolatileGroupId");
      }

      public void GetObjectData(SerializationInfo info, StreamingContext context)
      {
         info.AddValue("_communicationProperties", _communicationProperties);
         info.AddValue("_dataTypeDescriptor", _dataTypeDescriptor);
         info.AddValue("_nonVolatileGroupId", _nonVolatileGroupId);
      }

      /// <summary>
      /// All three fields must be equal; any other type, or null, is unequal.
      /// </summary>
      public override bool Equals(Object obj)
      {
         MultiParamArrayElementDescriptor otherArrayElement = obj as MultiParamArrayElementDescriptor;
         if (otherArrayElement == null)
         {
            return false;
         }
         return (_communicationProperties.Equals(otherArrayElement._communicationProperties) &&
                 _dataTypeDescriptor.Equals(otherArrayElement._dataTypeDescriptor) &&
                 _nonVolatileGroupId.Equals(otherArrayElement._nonVolatileGroupId));
      }

      /// <summary>
      /// The data type is left out of the hash. This keeps the hash consistent with Equals, because
      /// equal elements always share communication properties and group id.
      /// </summary>
      public override int GetHashCode()
      {
         return (_communicationProperties == null ? 0 : _communicationProperties.GetHashCode()) ^ _nonVolatileGroupId.GetHashCode();
      }

      public CommunicationProperties CommunicationProperties
      {
         get { return _communicationProperties; }
      }

      public IDataTypeDescriptor DataType
      {
         get { return _dataTypeDescriptor; }
      }

      /// <summary>
      /// This is the only value that can change after construction. Because it feeds GetHashCode,
      /// changing it alters the hash of an element already stored in a hashed collection.
      /// </summary>
      public uint NonVolatileGroupId
      {
         get { return _nonVolatileGroupId; }
          set { _nonVolatileGroupId = value; }
      }

      [JsonProperty(PropertyName = "CommunicationProperties")]
      readonly CommunicationProperties _communicationProperties;
      [JsonProperty(PropertyName = "NonVolatileGroupId")]
      uint _nonVolatileGroupId;
      [JsonProperty(PropertyName = "DataTypeDescriptor")]
       IDataTypeDescriptor _dataTypeDescriptor;
   }
}
