/*
 * Builds the security settings of a SID file from its ServiceLink DA security node, which must
 * hold three data item elements: the password, the level and the random number. Each child is
 * handed to a DataItemParser together with its own empty dictionary, and the one descriptor the
 * parser leaves there becomes the matching property. Construction fails unless all three were
 * found. A second constructor simply takes three ready-made descriptors.
 */
using System.Collections;
using System.Diagnostics;
using System.Xml;

namespace Obtanix.Sid.Descriptors
{
   /// <summary>
   /// A descriptor with all of the elements that are necessary for a proper ServiceLink DA security descriptor.
   /// Created from the ServiceInterfaceDefinition/ProtocolSpecificAttributes element of a SID file.
   /// </summary>
   public class ServlinkDASecurityDescriptor
   {
      /// <summary>
      /// Standard parameter names for use in ServiceLink DA sid files.
      /// </summary>
      public const string PasswordParameterName = "PasswordDataItem",  LevelParameterName = "LevelDataItem", RandomNumberParameterName = "RandomDataItem";

      /// <summary>
      /// Creates a new ServlinkDASecurityDescriptor.
      /// </summary>
      /// <param name="schemaVersion">The schema version of the SID file.</param>
      /// <param name="securityNode">The security node in the SID file from which this descriptor is built.</param>
      /// <param name="nullTerminateMaxLengthStrings">Specifies that null characters are to appended to strings of MaxSize length. Only used
      /// with certain protocols.</param>
      public ServlinkDASecurityDescriptor(int schemaVersion, XmlNode securityNode, bool nullTerminateMaxLengthStrings)
      {
         // Child nodes are matched by exact element name, and a repeated element replaces the
         // descriptor parsed before it.
         foreach (XmlNode node in securityNode.ChildNodes)
         {
            if (node.Name.Equals(PasswordParameterName))
            {
               PasswordDescriptor = ParseDescriptor(schemaVersion, node, nullTerminateMaxLengthStrings);
            }
            else if (node.Name.Equals(LevelParameterName))
            {
               LevelDescriptor = ParseDescriptor(schemaVersion, node, nullTerminateMaxLengthStrings);
            }
            else if (node.Name.Equals(RandomNumberParameterName))
            {
               RandomNumberDescriptor = ParseDescriptor(schemaVersion, node, nullTerminateMaxLengthStrings);
            }
            else
            {
               // Any other child, including a comment node, is traced and skipped rather than
               // rejected.
               Trace.WriteLine(
                  "Unexpected child node (" + node.Name + ") in ServlinkDASecurity in SID file.",
                  "SID Parser");
            }
         }

         // All three descriptors are required; if any one is missing, the whole node is rejected
         // with an XmlException.
         if (PasswordDescriptor == null || LevelDescriptor == null || RandomNumberDescriptor == null)
         {
            throw new XmlException("Invalid security protocol type.");
         }
      }

      /// <summary>
      /// Creates a new ServlinkDASecurityDescriptor.
      /// </summary>
      /// <param name="passwordDescriptor">The password data item descriptor.</param>
      /// <param name="levelDescriptor">The level data item descriptor.</param>
      /// <param name="randomNumberDescriptor">The random number data item descriptor.</param>
      public ServlinkDASecurityDescriptor(ParameterDescriptor passwordDescriptor,
                                          ParameterDescriptor levelDescriptor,
                                          ParameterDescriptor randomNumberDescriptor)
      {
         // Unlike the XML constructor, this one checks nothing, so any of the three descriptors
         // may be null.
         PasswordDescriptor = passwordDescriptor;
         LevelDescriptor = levelDescriptor;
         RandomNumberDescriptor = randomNumberDescriptor;
      }

      private ParameterDescriptor ParseDescriptor(int schemaVersion, XmlNode dataItemNode,
                                                  bool nullTerminateMaxLengthStrings)
      {
         // Parse the data item
         IDictionary descriptorsList = new Hashtable();
         // A fresh dictionary for each call keeps the descriptors of the three children apart, so
         // the value read back below can only come from this node.
         DataItemParser parser = new DataItemParser(schemaVersion, dataItemNode, null, descriptorsList, null,
                                                    nullTerminateMaxLengthStrings);

         parser.ParseDataItem();
         // The only element that was parsed is the descriptor we want, so return it to the caller.
         IEnumerator enumerator = descriptorsList.Values.GetEnumerator();
         // If the parser added nothing, MoveNext returns false and reading Current throws
         // InvalidOperationException.
         enumerator.MoveNext();
         // The cast throws InvalidCastException if the stored value is not a ParameterDescriptor.
         return (ParameterDescriptor) enumerator.Current;
      }

      /// <summary>
      /// Gets or sets the ParameterDescriptor containing the password descriptor.
      /// </summary>
      public ParameterDescriptor PasswordDescriptor { get; set; }

      /// <summary>
      /// Gets or sets the ParameterDescriptor containing the Level descriptor.
      /// </summary>
      public ParameterDescriptor LevelDescriptor { get; set; }

      /// <summary>
      /// Gets or sets the ParameterDescriptor containing the Random Number descriptor.
      /// </summary>
      public ParameterDescriptor RandomNumberDescriptor { get; set; }
   }
}
