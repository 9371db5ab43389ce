/*
 * Builds a named constant from a SID Constant element and adds it to a caller-supplied dictionary
 * keyed by its name. Parsing runs in three steps. The attributes give the name, the children after
 * the first give value, units and description, and the first child is parsed as the data type. A
 * failure in any step is logged with the constant's name and rethrown.
 */
using System;
using System.Diagnostics;
using System.Xml;

namespace Obtanix.Sid.Descriptors
{
	public class ConstantDescriptor
	{
		#region Member Variables

		private ParameterName _name;
		private IDataTypeDescriptor _dataTypeDescriptor;
		private string _value;
		private string _units;
		private string _description;

		#endregion

		/// <summary>
		/// Only FormatException is swallowed here. An XmlException for a missing name, value or
		/// data type reaches the caller, as does the exception IDictionary.Add raises for a name
		/// already present.
		/// </summary>
		public static void Parse(int schemaVersion, XmlNode constantNode, System.Collections.IDictionary constantDescriptors, string namePrefix)
		{
			try
			{
				ConstantDescriptor constantDescriptor = new ConstantDescriptor(schemaVersion, constantNode, namePrefix);
				constantDescriptors.Add(constantDescriptor.Name, constantDescriptor);
			}
			catch (FormatException ex)
			{
				Trace.WriteLine("FormatException in ConstantDescriptor: " + ex.Message);
			}
		}

		public ConstantDescriptor(int schemaVersion, XmlNode constantNode, string namePrefix)
		{
			try
			{
				// ParseAttributes runs first because ParseSubElements reads _name.DisplayName when
				// logging.
				this.ParseAttributes(constantNode, namePrefix);
				this.ParseSubElements(constantNode);
				this.ParseDataType(schemaVersion, constantNode);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(string.Format("Error in Constant element ({0}): {1}", this._name == null ? string.Empty : this._name.DisplayName, ex.Message), "SID Parser");
				throw ex;
			}
		}

		#region Parse Methods

		private void ParseAttributes(XmlNode constantNode, string namePrefix)
		{
			foreach (XmlNode attribute in constantNode.Attributes)
			{
				if (attribute.Name.Equals("Name"))
				{
                    string name = XmlConvert.DecodeName(attribute.Value);
					// Dots in the attribute are doubled before the prefix is prepended, so with
					// prefix "Blk." the name "a.b" becomes "Blk.a..b" while dots in the prefix
					// stay single.
					name = name.Replace(".", "..");
					_name = new ParameterName(namePrefix + name);
				}
				else
				{
					Trace.WriteLine(string.Format("Unexpected attribute ({0}) in Constant {1} in SID file.", attribute.Name, this._name == null ? string.Empty : this._name.DisplayName), "SID Parser");
				}
			}
			if (this._name == null)
			{
				throw new XmlException("Missing required attribute(s)");
			}
		}

		private void ParseSubElements(XmlNode constantNode)
		{
			// Starts at index 1 because the first child is the data type element, which
			// ParseDataType reads separately.
			for (int i = 1; i < constantNode.ChildNodes.Count; i++)
			{
				if (constantNode.ChildNodes[i].Name.Equals("Value"))
				{
					_value = constantNode.ChildNodes[i].InnerText;
				}
				else if (constantNode.ChildNodes[i].Name.Equals("Units"))
				{
					_units = constantNode.ChildNodes[i].InnerText;
				}
				else if (constantNode.ChildNodes[i].Name.Equals("Description"))
				{
					_description = constantNode.ChildNodes[i].InnerText;
				}
				else
				{
					Trace.WriteLine(string.Format("Unsupported Element ({0}) found in Constant ({1}) in SID file.", constantNode.ChildNodes[i].Name, this._name.DisplayName), "SID Parser");
				}
			}
			if (this._value == null)
			{
				throw new XmlException("Missing required value for Constant");
			}
		}

		private void ParseDataType(int schemaVersion, XmlNode constantNode)
		{
			DataTypeParser dataTypeParser = new DataTypeParser(schemaVersion, null);
			// A null result means the data type was not recognised, and it is reported as an
			// XmlException.
			_dataTypeDescriptor = dataTypeParser.ParseDataType(constantNode.FirstChild, true);
			if(_dataTypeDescriptor == null)
			{
				throw new XmlException("Unsupported Data Type");
			}
		}

		#endregion
		#region Properties

		public ParameterName Name
		{
			get { return _name; }
		}

		public IDataTypeDescriptor DataTypeDescriptor
		{
			get { return this._dataTypeDescriptor; }
		}

		public string Value
		{
			get { return this._value; }
		}

        public string Units
        {
            get { return this._units; }
            set { this._units = value; }
        }

        public string Description
        {
            get { return _description; }
        }

        #endregion
    }
}
