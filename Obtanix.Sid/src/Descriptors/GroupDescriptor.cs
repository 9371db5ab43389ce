/*
 * Holds a named group of parameter names, read from a Group element of a SID XML document or built
 * from given values. Parse constructs the group and adds it to a caller-owned dictionary keyed by
 * Name. It traces and then rethrows a FormatException, so a group without a name stops the caller
 * instead of being skipped. IncludesParameter tests membership against the collected ParameterName
 * list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;

namespace Obtanix.Sid.Descriptors
{
    [Serializable]
    public class GroupDescriptor
    {
        private string _name;
        private GroupType _type;

        public static void Parse(XmlNode groupNode, IDictionary groupDescriptors)
        {
            try
            {
                GroupDescriptor groupDescriptor = new GroupDescriptor(groupNode);
                // Hashtable and Dictionary throw ArgumentException on a repeated name, and that
                // exception is not caught here.
                groupDescriptors.Add(groupDescriptor.Name, groupDescriptor);
            }
            catch (FormatException ex)
            {
                System.Diagnostics.Trace.WriteLine("FormatException in FunctionDescriptor: " + ex.Message);
                throw ex;
            }
        }

        private List<ParameterName> _paramNames = new List<ParameterName>();

        public GroupDescriptor(XmlNode groupNode)
        {
            foreach (XmlNode attributeNode in groupNode.Attributes)
            {
                if (attributeNode.Name.Equals("Name"))
                {
                    _name = attributeNode.Value;
                }
                else if (attributeNode.Name.Equals("Type"))
                {
                    // Only the exact text Settings is recognized. Any other value is traced and
                    // leaves _type at its default, which is Settings, the enum's only member.
                    if (attributeNode.Value.Equals("Settings"))
                    {
                        _type = GroupType.Settings;
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("Unexpected attribute value ({0}) in Group ({1}) in SID file.", attributeNode.Value, _name), "SID Parser");
                    }
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("Unexpected attribute ({0}) in Group ({1}) in SID file.", attributeNode.Name, _name), "SID Parser");
                }
            }

            // The name is checked after the attributes but before the children, so every child
            // trace message below has a name to show.
            if (_name == null)
            {
                System.Diagnostics.Trace.WriteLine("Missing name attribute in Group definition in SID file.", "SID Parser");
                throw new FormatException("Missing name attribute in Group definition in SID file.");
            }

            foreach (XmlNode node in groupNode.ChildNodes)
            {
                if (node.Name.Equals("Parameter"))
                {
                    ParseParameter(node);
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("Unsupported element ({0}) found in Group Definition ({1}) in SID file.", node.Name, _name), "SID Parser");
                }
            }
        }

        /// <summary>
        /// The list is stored by reference, so later changes by the caller change this group's
        /// membership.
        /// </summary>
        public GroupDescriptor(string name, GroupType type, List<ParameterName> paramNames)
        {
            _name = name;
            _paramNames = paramNames;
            _type = type;
        }

        [Description("A user will select this name from a list for group operations")]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [Description("The service tool will use this type to determine what operations are possible on this group.")]
        public GroupType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        [Browsable(false)]
        public List<ParameterName> ParameterNames
        {
            get { return _paramNames; }
        }

        /// <summary>
        /// Uses List.Contains, so a match depends on ParameterName.Equals. Duplicates in the list
        /// are allowed and do not change the result.
        /// </summary>
        public bool IncludesParameter(ParameterName paramName)
        {
            return _paramNames.Contains(paramName);
        }


        public override string ToString()
        {
            return _name;
        }


        /// <summary>
        /// The hash is the inherited reference-based one, so two groups with the same name and
        /// parameters generally hash differently.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        private void ParseParameter(XmlNode parameterNode)
        {
            // The element's whole text, including any surrounding whitespace, becomes the
            // parameter name.
            string parameterName = parameterNode.InnerText;
            if (parameterName == null)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("Missing parameter name in Parameter definition in Group ({0}) in SID file.", _name), "SID Parser");
                return;
            }
            _paramNames.Add(new ParameterName(parameterName));
        }

        public enum GroupType
        {
            Settings
        }
    }
}
