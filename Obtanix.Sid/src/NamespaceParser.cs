/*
 * Walks one Namespace element recursively and hands each child element to the parser or descriptor
 * type for its kind, collecting results into dictionaries shared by every nested parser. The
 * namespace name is pushed on a shared stack while its children are parsed and popped afterwards,
 * so GetNamePrefix yields the dotted path of enclosing namespaces for names defined inside.
 * Children are handled in document order. This matters because lookup tables, logic managers and
 * structure items resolve references only against descriptors parsed before them.
 */
#region Using Directives

using System.Collections;
using System.Collections.Generic;
using System;
using System.Xml;
using Obtanix.Sid.Descriptors;

#endregion

namespace Obtanix.Sid
{
	/// <summary>
	/// Namespace parser.
	/// </summary>
	public class NamespaceParser
	{
		private readonly XmlNode _namespaceNode;
		private string _name;
		private readonly Hashtable _lookupTableDescriptors;
		private readonly Hashtable _arrayDescriptors;
		private readonly Hashtable _parameterDescriptors;
		private readonly Hashtable _constantDescriptors;
		private readonly Hashtable _enumerationDescriptors;
		private readonly IDictionary _eventStatusDescriptors;
		private readonly IDictionary _logicMgrDescriptors;
		private readonly IDictionary _bitVectorEventDescriptors;
		private readonly Dictionary<string, StructureDescriptor> _structureDescriptors;
		private readonly Dictionary<ParameterName, StructureParameterDescriptor> _structureParameterDescriptors;
		/// <summary>
		/// Shared by all nested parsers, it holds the names of the namespaces currently being
		/// parsed, innermost on top.
		/// </summary>
		private readonly Stack _fullNamePath;
		private readonly int _schemaVersion;
		private readonly bool _nullTerminateMaxLengthStrings;

		/// <summary>
		/// Construct the Namespace object
		/// </summary>
		/// <param name="schemaVersion">The version of the schema being used to parse the XML</param>
		/// <param name="namespaceNode">The parse tree pionting to a Namespace tag</param>
		/// <param name="lookupTableDescriptors">The SID file's LookupTable descriptors</param>
		/// <param name="arrayDescriptors">The SID file's array descriptors</param>
		/// <param name="parameterDescriptors">The SID file's parameter descriptors</param>
		/// <param name="constantDescriptors">The SID file's constant descriptors</param>
		/// <param name="enumerationDescriptors">The SID file's enumeration descriptors</param>
		/// <param name="eventStatusDescriptors">The SID file's status descriptors</param>
		/// <param name="fullNamePath">The full name path of this Namespace</param>
		/// <param name="nullTerminateMaxLengthStrings">Yes if SID strings are filled and leave no room for a NULL char</param>
		public NamespaceParser(
			int schemaVersion,
			XmlNode namespaceNode,
			Hashtable lookupTableDescriptors,
			Hashtable arrayDescriptors,
			Hashtable parameterDescriptors,
			Hashtable constantDescriptors,
			Hashtable enumerationDescriptors,
			IDictionary eventStatusDescriptors,
			IDictionary bitVectorEventDescriptors,
			IDictionary logicMgrDescriptors,
			Dictionary<string, StructureDescriptor> structureDescriptors,
			Dictionary<ParameterName, StructureParameterDescriptor> structureParameterDescriptors,
			Stack fullNamePath,
			bool nullTerminateMaxLengthStrings)
		{
			_schemaVersion = schemaVersion;
			_namespaceNode = namespaceNode;
			_lookupTableDescriptors = lookupTableDescriptors;
			_arrayDescriptors = arrayDescriptors;
			_parameterDescriptors = parameterDescriptors;
			_constantDescriptors = constantDescriptors;
			_enumerationDescriptors = enumerationDescriptors;
			_eventStatusDescriptors = eventStatusDescriptors;
			_bitVectorEventDescriptors = bitVectorEventDescriptors;
			_logicMgrDescriptors = logicMgrDescriptors;
			_structureDescriptors = structureDescriptors;
			_structureParameterDescriptors = structureParameterDescriptors;
			_fullNamePath = fullNamePath;
			_nullTerminateMaxLengthStrings = nullTerminateMaxLengthStrings;
		}

		/// <summary>
		/// Parses parser tree pointing to Namespace 
		/// </summary>
		public void ParseNamespace()
		{
			foreach (XmlNode child in _namespaceNode.Attributes)
			{
				if (child.Name.Equals("Name"))
				{
					// XmlConvert.DecodeName turns _xHHHH_ escapes back into characters. Dots are
					// then doubled so they stay distinct from the level separator.
					_name = XmlConvert.DecodeName(child.Value);
					_name = _name.Replace(".", "..");
					// The push happens only when a Name attribute exists, so the early return
					// below leaves the stack untouched and balanced.
					_fullNamePath.Push(_name);
				}
				else
				{
					System.Diagnostics.Trace.WriteLine($"Unexpected attribute ({child.Name}) in Data Item ({_name}) in SID file.", "SID Parser");
				}
			}

			if (_name == null)
			{
				System.Diagnostics.Trace.WriteLine("Missing name attribute in Namespace definition in SID file.", "SID Parser");
				return;
			}

			foreach (XmlNode child in _namespaceNode.ChildNodes)
			{
				if (child.Name.Equals("Namespace"))
				{
					// The nested parser shares the same dictionaries and stack, so its names get
					// this namespace's prefix and its results land in the same tables.
					var namespaceObj = new NamespaceParser(_schemaVersion,
														child,
														_lookupTableDescriptors,
														_arrayDescriptors,
														_parameterDescriptors,
														_constantDescriptors,
														_enumerationDescriptors,
														_eventStatusDescriptors,
														_bitVectorEventDescriptors,
														_logicMgrDescriptors,
														_structureDescriptors,
														_structureParameterDescriptors,
														_fullNamePath,
														_nullTerminateMaxLengthStrings);
					namespaceObj.ParseNamespace();
				}
				else if (child.Name.Equals("DataItem"))
				{
					var dataItem = new DataItemParser(_schemaVersion, child, _arrayDescriptors, _parameterDescriptors, _enumerationDescriptors, GetNamePrefix(), _nullTerminateMaxLengthStrings);
					dataItem.ParseDataItem();
				}
				else if (child.Name.Equals("Constant"))
				{
					ConstantDescriptor.Parse(_schemaVersion, child, _constantDescriptors, GetNamePrefix());
				}
				else if (child.Name.Equals("LookupTable"))
				{
					// Lookup tables receive no prefix, so their output, index and input names are
					// used exactly as written in the element.
					var lookupTableParser = new LookupTableParser(child, _lookupTableDescriptors, _arrayDescriptors, _parameterDescriptors);
					lookupTableParser.ParseTable();
				}
				else if (child.Name.Equals("Enumeration"))
				{
					EnumerationDescriptor.Parse(child, _enumerationDescriptors, GetNamePrefix());
				}
				else if (child.Name.Equals("EventStatus"))
				{
					EventStatusDescriptor.Parse(_schemaVersion, child, _eventStatusDescriptors, _enumerationDescriptors, GetNamePrefix());
				}
				else if (child.Name.Equals("LogicManager"))
				{
					LogicManagerDescriptor.Parse(child, _logicMgrDescriptors, GetNamePrefix(), _enumerationDescriptors);
				}
				else if (child.Name.Equals("Structure"))
				{
					StructureDescriptor.Parse(child, _schemaVersion, _structureDescriptors, _enumerationDescriptors, GetNamePrefix(), _nullTerminateMaxLengthStrings);
				}
				else if (child.Name.Equals("StructureItem"))
				{
					StructureParameterDescriptor.Parse(child, _structureParameterDescriptors, _structureDescriptors, _parameterDescriptors, GetNamePrefix());
				}
				else
				{
					System.Diagnostics.Trace.WriteLine($"Unsupported element ({child.Name}) found in Namespace ({_name}) in SID file.", "SID Parser");
				}
			}

			// Removes this namespace's name so that siblings parsed later by the parent see the
			// parent's prefix again.
			_fullNamePath.Pop();
		}

		/// <summary>
		/// Stack enumeration runs from top to bottom, so prepending each entry rebuilds the path
		/// outermost first with a trailing dot; for example, pushing "A" then "B" gives "B." and
		/// then "A.B.". An empty stack yields null, which acts as an empty prefix when
		/// concatenated.
		/// </summary>
		private string GetNamePrefix()
		{
			string namePrefix = null;
			foreach (var possiblePrefix in _fullNamePath)
			{
				namePrefix = possiblePrefix + "." + namePrefix;
			}
			return namePrefix;
		}
	}
}
