/*
 * Builds a permissive from the attributes of one SID XML node, keeping a required parameter
 * reference plus an optional disabled message and an optional enabler function reference. Parse
 * wraps the private XML constructor and turns its FormatException into a traced null result, so
 * callers check for null instead of catching. The public parameterless constructor serves
 * Json.NET, which fills the private setters through the JsonProperty-marked properties.
 */
using System;
using System.Diagnostics;
using System.Xml;
using Newtonsoft.Json;

namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// Contains data to describe a single permissive expression in a SID file.
    /// </summary>
    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class PermissiveDescriptor
    {
       /// <summary>
       /// Returns null only when the constructor throws FormatException, which happens when the
       /// Parameter attribute is absent; any other exception from the constructor passes through to
       /// the caller.
       /// </summary>
       public static PermissiveDescriptor Parse(XmlNode permissiveNode)
         {
            PermissiveDescriptor permissive = null;
            try
            {
               permissive = new PermissiveDescriptor(permissiveNode);
            }
            catch (FormatException ex)
            {
               Trace.WriteLine("FormatException in PermissiveDescriptor: " + ex.Message);
               return null;
            }

            return permissive;
         }
         // create permissive from SID file
         private PermissiveDescriptor(XmlNode permissiveNode)
         {
            // Attributes are matched by exact, case-sensitive name, and a repeated attribute
            // overwrites the value read before it.
            foreach (XmlNode node in permissiveNode.Attributes)
            {
               if (node.Name.Equals("Parameter"))
               {
                  // this is a parameter name reference, so put into a ParameterName object
                     PermissiveParameter = new ParameterName(node.Value);
               }
               else if (node.Name.Equals("DisabledMessage"))
               {
                  DisabledMessage = node.Value;
               }
               else if (node.Name.Equals("MessageFormat"))
               {
                  // ignore this as this is now created at runtime
                  continue;
               }
               else if (node.Name.Equals("EnablerFunction"))
               {
                  EnablerFunction = new ParameterName(node.Value);
               }
               else
               {
                  // PermissiveParameter in this message holds whatever has been read so far, so it
                  // is null if the Parameter attribute comes later in the node.
                  Trace.WriteLine(string.Format("Unexpected attribute ({0}) in permissive ({1}) in SID file.",
                                                node.Name, PermissiveParameter), "SID Parser");
               }
            }

            // Only Parameter is required; DisabledMessage and EnablerFunction stay null when their
            // attributes are absent.
            if (PermissiveParameter == null)
            {
               throw new FormatException("Missing Parameter reference in permissive definition.");
            }
         }
         [JsonConstructor]
		 public PermissiveDescriptor() { }
         [JsonProperty(PropertyName = "PermissiveParameter")]
         public ParameterName PermissiveParameter { get; private set; }
         [JsonProperty(PropertyName = "DisabledMessage")]
         public string DisabledMessage { get; private set; }

         [JsonProperty(PropertyName = "EnablerFunction")]
         public ParameterName EnablerFunction { get; private set; }

         // Sets the reference to the dynamically generated enabler function to null so it can be reassigned when the command button
         // permissives are cloned via a client of the CommandableDataSet.
         internal void RemoveEnablerFunctionReference()
         {
            EnablerFunction = null;
         }
   }
}
