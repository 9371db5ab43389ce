/*
 * Builds the description of a callable function in one of three ways: by reading a Function
 * element of a SID XML document, from explicit values, or as an empty object that Json.NET fills
 * through the opted-in private fields. The XML constructor reads attributes first and then child
 * elements. DataItemParser parses the invoke and parameter data items into two temporary
 * hashtables, error messages go into a code-to-text dictionary, and a Permissive element becomes a
 * PermissiveDescriptor. Parse wraps that constructor and files the result in a caller-owned table
 * keyed by Name.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace Obtanix.Sid.Descriptors
{
    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class FunctionDescriptor : IFunctionDescriptor
    {
        public static int ReadyValue;

        [JsonProperty("Name")]
        private ParameterName _name;
        [JsonProperty("InvokeParameterDescriptor")]
        private ParameterDescriptor _invokeParameterDescriptor;
        [JsonProperty("ParameterDescriptors")]
        private ICollection<ParameterDescriptor> _parameterDescriptors =
            new List<ParameterDescriptor>();
        [JsonProperty("PermissiveDescriptor")]
        private PermissiveDescriptor _permissiveDescriptor;
        [JsonProperty("ErrorMessages")]
        private Dictionary<int, string> _errorMessages =
            new Dictionary<int, string>();
        [JsonProperty("InvokeValue")]
        private uint _invokeValue;
        [JsonProperty("ConfirmationMessage")]
        private string _confirmationMessage;

        /// <summary>
        /// A FormatException from the constructor is traced and swallowed, so a malformed function
        /// is left out of the table. Other exceptions reach the caller, such as OverflowException
        /// from an out-of-range InvokeValue, ArgumentException from a repeated error code, or
        /// Hashtable.Add rejecting a Name already in the table.
        /// </summary>
        public static void Parse(int schemaVersion, XmlNode functionNode, Hashtable functionDescriptors)
        {
            try
            {
                FunctionDescriptor functionDescriptor = new FunctionDescriptor(schemaVersion, functionNode);
                functionDescriptors.Add(functionDescriptor.Name, functionDescriptor);
            }
            catch (FormatException ex)
            {
                System.Diagnostics.Trace.WriteLine("FormatException in FunctionDescriptor: " + ex.Message);
            }
        }

        public FunctionDescriptor(int schemaVersion, XmlNode functionNode)
        {
            Hashtable invokeDataItems = new Hashtable();
            Hashtable parameterDataItems = new Hashtable();

            // Attributes are read before children, so the child trace messages below already
            // include the name. Within this loop, _name is still null if Name comes after the
            // attribute being reported, and it then prints as empty. MessageFormat is accepted
            // without being stored.
            foreach (XmlNode attributeNode in functionNode.Attributes)
            {
                if (attributeNode.Name.Equals("Name"))
                {
                    _name = new ParameterName(attributeNode.Value);
                }
                else if (attributeNode.Name.Equals("InvokeValue"))
                {
                    // Non-numeric text makes XmlConvert throw FormatException, which Parse
                    // catches.
                    _invokeValue = XmlConvert.ToUInt32(attributeNode.Value);
                }
                else if (attributeNode.Name.Equals("ConfirmationMessage"))
                {
                    _confirmationMessage = attributeNode.Value;
                }
                else if (!attributeNode.Name.Equals("MessageFormat"))
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("Unexpected attribute ({0}) in Function ({1}) in SID file.", attributeNode.Name, _name), "SID Parser");
                }
            }

            foreach (XmlNode node in functionNode.ChildNodes)
            {
                if (node.Name.Equals("InvokeDataItem"))
                {
                    // Each parser fills the hashtable passed to it, so invoke items stay apart
                    // from ordinary parameters until both are read back below.
                    new DataItemParser(schemaVersion, node, null, invokeDataItems, null, true).ParseDataItem();
                }
                else if (node.Name.Equals("ParameterDataItem"))
                {
                    new DataItemParser(schemaVersion, node, null, parameterDataItems, null, true).ParseDataItem();
                }
                else if (node.Name.Equals("ErrorMessage"))
                {
                    ParseErrorMessage(node);
                }
                else if (node.Name.Equals("Permissive"))
                {
                    _permissiveDescriptor = PermissiveDescriptor.Parse(node);
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("Unexpected child node ({0}) in Function ({1}) in SID file.", node.Name, _name), "SID Parser");
                }
            }

            // A function needs a Name, at least one invoke data item and a non-zero InvokeValue. A
            // missing InvokeValue attribute leaves 0 and so fails here too.
            if (_name == null || invokeDataItems.Count < 1
                || _invokeValue == 0)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("Missing attribute(s) in Function definition for {0} in SID file.", _name), "SID Parser");
                throw new FormatException(string.Format("Missing attribute(s) in Function definition for {0} in SID file.", _name));
            }

            // Only one invoke item is kept. If several were parsed, the one taken is whichever the
            // Hashtable enumerates first, which follows hash order rather than document order. The
            // Count check above guarantees that MoveNext finds one.
            IEnumerator invokeDataItemsEnumerator = invokeDataItems.Values.GetEnumerator();
            invokeDataItemsEnumerator.MoveNext();
            _invokeParameterDescriptor = (ParameterDescriptor)invokeDataItemsEnumerator.Current;

            // The invoke parameter must be an integer type; anything else rejects the whole
            // function through the FormatException handling in Parse.
            if (!(_invokeParameterDescriptor.DataTypeDescriptor is IntegerDescriptor))
            {
                throw new FormatException(string.Format("Invalid invoke parameter data type in function {0} in SID file.", _name));
            }

            // Parameter order likewise comes from Hashtable enumeration, not from the XML.
            foreach (ParameterDescriptor parameterDescriptor in parameterDataItems.Values)
            {
                _parameterDescriptors.Add(parameterDescriptor);
            }
        }

        /// <summary>
        /// Null collections keep the empty defaults. Non-null ones are stored by reference, so
        /// later changes by the caller show through ParameterDescriptors and ErrorMessages. Unlike
        /// the XML path, no validation is done here.
        /// </summary>
        public FunctionDescriptor(string name, ParameterDescriptor invokeParameterDescriptor,
            uint invokeValue, ICollection<ParameterDescriptor> parameterDescriptors,
            Dictionary<int, string> errorMessages, string confirmationMessage)
        {
            _name = new ParameterName(name);
            _invokeParameterDescriptor = invokeParameterDescriptor;
            _invokeValue = invokeValue;
            _confirmationMessage = confirmationMessage;
            if (parameterDescriptors != null) _parameterDescriptors = parameterDescriptors;
            if (errorMessages != null) _errorMessages = errorMessages;
        }

        [JsonConstructor]
        public FunctionDescriptor()
        { }

        public ParameterName Name
        {
            get { return _name; }
        }

        public ParameterDescriptor InvokeParameterDescriptor
        {
            get { return _invokeParameterDescriptor; }
        }

        public PermissiveDescriptor PermissiveDescriptor
        {
            get { return _permissiveDescriptor; }
        }

        public uint InvokeValue
        {
            get { return _invokeValue; }
        }

        public ICollection<ParameterDescriptor> ParameterDescriptors
        {
            get { return _parameterDescriptors; }
        }

        public Dictionary<int, string> ErrorMessages
        {
            get { return _errorMessages; }
        }

        /// <summary>
        /// A message that is null, empty or only whitespace means no confirmation is needed.
        /// </summary>
        public bool RequiresConfirmation
        {
            get
            {
                return !string.IsNullOrWhiteSpace(_confirmationMessage);
            }
        }

        /// <summary>
        /// True if the invoke parameter or any ordinary parameter is hidden. It reads
        /// _invokeParameterDescriptor without a null check, so it needs an instance whose invoke
        /// parameter has been set.
        /// </summary>
        public bool IsHidden
        {
            get
            {
                if (_invokeParameterDescriptor.IsHidden)
                {
                    return true;
                }

                foreach (ParameterDescriptor pd in _parameterDescriptors)
                {
                    if (pd.IsHidden)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public string ConfirmationMessage
        {
            get { return _confirmationMessage; }
        }

        public bool SupportsTextSearch
        {
            get { return false; }
        }

        internal void RemovePermissiveDescriptor()
        {
            _permissiveDescriptor = null;
        }

        /// <summary>
        /// Adds one code-to-text entry. An element that lacks Message, or whose Value is missing or
        /// 0, is traced and dropped, so 0 cannot serve as an error code. A repeated Value makes
        /// Dictionary.Add throw ArgumentException, which Parse does not catch.
        /// </summary>
        private void ParseErrorMessage(XmlNode errorMessageNode)
        {
            int value = 0;
            string message = null;

            foreach (XmlNode attributeNode in errorMessageNode.Attributes)
            {
                if (attributeNode.Name.Equals("Value"))
                {
                    value = XmlConvert.ToInt32(attributeNode.Value);
                }
                else if (attributeNode.Name.Equals("Message"))
                {
                    message = attributeNode.Value;
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("Unexpected attribute ({0}) in Function ({1}) in SID file.", attributeNode.Name, _name), "SID Parser");
                }
            }

            if (message == null || value == 0)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("Invalid error message in Function ({0}) in SID file.", _name), "SID Parser");
                return;
            }

            _errorMessages.Add(value, message);
        }
    }
}
