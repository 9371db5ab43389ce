/*
 * Reads the per-command security levels of a SID file into a list of descriptors, one per Command
 * child element. The static parser walks the children and builds each descriptor from that child's
 * attributes. Unknown children and attributes are logged and otherwise ignored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;

namespace Obtanix.Sid.Descriptors
{
	public class CommandSecurityLevelDescriptor
	{
		/// <summary>
		/// A FormatException from a malformed Level number ends the walk early, and the descriptors
		/// built so far are returned. An XmlException for a missing attribute is not caught here
		/// and reaches the caller.
		/// </summary>
		public static List<CommandSecurityLevelDescriptor> ParseCommandSecurityLevels(XmlNode commandSecurityLevelsNode)
		{
			List<CommandSecurityLevelDescriptor> allDescriptors = new List<CommandSecurityLevelDescriptor>();

			try
			{
				foreach (XmlNode commandNode in commandSecurityLevelsNode.ChildNodes)
				{
					if (commandNode.Name.Equals("Command"))
					{
						allDescriptors.Add(new CommandSecurityLevelDescriptor(commandNode));
					}
					else
					{
						Trace.WriteLine(string.Format("Unexpected child node ({0}) in CommandSecurityLevels in SID file.", commandNode.Name), "SID Parser");
					}
				}
			}
			catch (FormatException ex)
			{
				Trace.WriteLine("FormatException in CommandSecurityLevels: " + ex.Message);
			}
			return allDescriptors;
		}

		public CommandSecurityLevelDescriptor(XmlNode commandNode)
		{
			bool hasLevel = false;
			foreach (XmlNode attribute in commandNode.Attributes)
			{
				if (attribute.Name.Equals("Name"))
				{
					this.Name = XmlConvert.DecodeName(attribute.Value);
				}
				else if (attribute.Name.Equals("Level") || attribute.Name.Equals("SecurityLevel"))
				{
					// Both Level and SecurityLevel are accepted; if both appear, the later
					// attribute in document order sets Level.
					this.Level = XmlConvert.ToUInt32(attribute.Value);
					hasLevel = true;
				}
				else
				{
					Trace.WriteLine(string.Format("Unexpected attribute ({0}) in CommandSecurityLevelDescriptor {1} in SID file.", attribute.Name, this.Name ?? string.Empty), "SID Parser");
				}
			}
			if (this.Name == null)
			{
				throw new XmlException("Missing required attribute(s)");
			}
			if (!hasLevel)
			{
				throw new XmlException("Missing required attribute(s)");
			}
		}

		public string Name { get; }
		public uint Level { get; }

		public override string ToString()
		{
			return Name;
		}
	}
}
