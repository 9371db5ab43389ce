/*
 * Holds the function name and security level of a function command, read either from an XML node's
 * Function and SecurityLevel attributes or from a legacy function name. For the ServlinkSaveValues
 * protocol, the legacy path leaves Function null.
 */
using System.Xml;

namespace Obtanix.Sid.Descriptors
{
  public class FunctionCommandDescriptor
  {
    private static string FunctionAttribute = "Function";
    private static string SecurityLevelAttribute = "SecurityLevel";

    public FunctionCommandDescriptor(XmlNode commandNode)
    {
      // Attribute names are matched case-sensitively. Unknown attributes are only traced, and a
      // missing attribute leaves its property null.
      foreach (XmlNode attributeNode in commandNode.Attributes)
      {
        if (attributeNode.Name == FunctionAttribute)
        {
          Function = new ParameterName(attributeNode.Value);
        }
        else if (attributeNode.Name == SecurityLevelAttribute)
        {
          SecurityLevel = attributeNode.Value;
        }
        else
        {
          System.Diagnostics.Trace.WriteLine("Unexpected attribute (" + attributeNode.Name + ") in Function (" + attributeNode.Value + ") in SID file.", "SID Parser");
        }
      }
    }

    public FunctionCommandDescriptor(string legacySidFunctionName, NonVolatileProtocolType protocolType)
    {
      Function = (protocolType == NonVolatileProtocolType.ServlinkSaveValues) ? null : new ParameterName(legacySidFunctionName);
    }

    public ParameterName Function { get; }
    public string SecurityLevel { get; }
  }
}
