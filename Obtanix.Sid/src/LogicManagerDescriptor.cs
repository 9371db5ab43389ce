/*
 * Describes one logic manager parameter read from a SID XML element. The constructor parses
 * attributes first and child elements second, and throws FormatException when a required piece is
 * missing; the static Parse traces such failures and drops the element. Three input enumerations,
 * looked up by name in an enumeration dictionary, map input selector values between names and
 * numbers. A ten-element TextValue is the in-memory form of the value, which WriteValueToStream
 * and ReadValueFromStream convert to and from a fixed 14-byte layout. Equals and Compare detect
 * differences between two descriptors, and Compare reports them through an
 * ISidDifferencesCallback.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;

using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

#endregion

namespace Obtanix.Sid
{
	[Serializable]
	[JsonObject(MemberSerialization.OptIn)]
	public class LogicManagerDescriptor : IParameterDescriptor
	{
		/// <summary>
		/// Number of elements in a logic manager value, in this order: delay on, delay off, five
		/// operator codes and three input selectors. ParseInitialValues and WriteValueToStream both
		/// reject any other count.
		/// </summary>
		private const int ElementCount = 10;
		[JsonProperty(PropertyName = "Name")] private ParameterName _name;
		[JsonProperty(PropertyName = "CommunicationProperties")] private CommunicationProperties _communicationProperties;
		[JsonProperty(PropertyName = "DelayOnText")] private string _delayOnText;
		[JsonProperty(PropertyName = "DelayOffText")] private string _delayOffText;
		[JsonProperty(PropertyName = "DelayUnits")] private string _delayUnits;
		[JsonProperty(PropertyName = "ReadSecurityLevel")] private int _readSecurityLevel;
		[JsonProperty(PropertyName = "WriteSecurityLevel")] private int _writeSecurityLevel;
		[JsonProperty(PropertyName = "Description")] private string _description;
		/// <summary>
		/// ParseInitialValues fills all ten initial value strings together. The three input
		/// selectors hold enumeration names, and the others hold the raw tokens from the
		/// InitialValue element.
		/// </summary>
		[JsonProperty(PropertyName = "InputSelector1InitalValue")] private string _inputSelector1InitalValue;
		[JsonProperty(PropertyName = "InputSelector2InitalValue")] private string _inputSelector2InitalValue;
		[JsonProperty(PropertyName = "InputSelector3InitalValue")] private string _inputSelector3InitalValue;
		[JsonProperty(PropertyName = "UnaryOperator1InitalValue")] private string _unaryOperator1InitalValue;
		[JsonProperty(PropertyName = "UnaryOperator2InitalValue")] private string _unaryOperator2InitalValue;
		[JsonProperty(PropertyName = "UnaryOperator3InitalValue")] private string _unaryOperator3InitalValue;
		[JsonProperty(PropertyName = "BinaryOperator1InitalValue")] private string _binaryOperator1InitalValue;
		[JsonProperty(PropertyName = "BinaryOperator2InitalValue")] private string _binaryOperator2InitalValue;
		[JsonProperty(PropertyName = "DelayOnInitalValue")] private string _delayOnInitalValue;
		[JsonProperty(PropertyName = "DelayOffInitalValue")] private string _delayOffInitalValue;
		/// <summary>
		/// Three slots, filled from the InEnum1, InEnum2 and InEnum3 attributes. ParseAttributes
		/// throws if any slot stays null, so every descriptor built from XML has all three set.
		/// </summary>
		[JsonProperty(PropertyName = "InputEnumerations")] private readonly EnumerationDescriptor[] _inputEnumerations = new EnumerationDescriptor[3];

		/// <summary>
		/// Used by Json.NET, which restores only fields marked JsonProperty. On a deserialized
		/// instance InitialValue therefore stays null, while the individual initial value strings
		/// come back.
		/// </summary>
		[JsonConstructor]
		public LogicManagerDescriptor()
		{
		}

		public LogicManagerDescriptor(XmlNode logicMgrNode, string namePrefix, IDictionary enumerationDescriptors)
		{
			try
			{
				// Attributes must be parsed first because they set the name and the enumerations
				// that the InitialValue element needs to map selector values. A
				// CommunicationProperties element parsed afterwards replaces the one built from a
				// Handle attribute.
				ParseAttributes(logicMgrNode, namePrefix, enumerationDescriptors);
				ParseSubElements(logicMgrNode);
			}
			catch (FormatException e)
			{
				// Records the failure, with the descriptor's name if already set, before passing
				// the exception on to Parse.
				Trace(e.Message);
				throw e;
			}
		}

		/// <summary>
		/// Same as the overload below with no name prefix, for logic managers that sit outside any
		/// namespace.
		/// </summary>
		public static void Parse(XmlNode logicMgrNode, IDictionary logicMgrDescriptors, IDictionary enumerationDescriptors)
		{
			Parse(logicMgrNode, logicMgrDescriptors, string.Empty, enumerationDescriptors);
		}

		public static void Parse(XmlNode logicMgrNode, IDictionary logicMgrDescriptors, string namePrefix, IDictionary enumerationDescriptors)
		{
			try
			{
				// A FormatException from any parsing step means nothing is added for this element;
				// the constructor has already traced the message.
				var logicMgrDescriptor = new LogicManagerDescriptor(logicMgrNode, namePrefix, enumerationDescriptors);
				logicMgrDescriptors.Add(logicMgrDescriptor.Name, logicMgrDescriptor);
			}
			catch (FormatException)
			{
			}
		}

		#region interface IParameterDescriptor Members

		public ParameterName Name
		{
			get => _name;
			set
			{
				_name = value;
			}
		}

		public bool SupportsTextSearch => true;

		public CommunicationProperties CommunicationProperties
		{
			get => _communicationProperties;
			set
			{
				_communicationProperties = value;
			}
		}

		public int ReadSecurityLevel
		{
			get => _readSecurityLevel;
			set
			{
				_readSecurityLevel = value;
			}
		}

		public int WriteSecurityLevel
		{
			get => _writeSecurityLevel;
			set
			{
				_writeSecurityLevel = value;
			}
		}

		public string Description
		{
			get => _description;
			set
			{
				_description = value;
			}
		}

		public bool IsHidden => false;

		/// <summary>
		/// Set only by ParseInitialValues, so it is null when the element had no InitialValue
		/// child.
		/// </summary>
		public TextValue InitialValue { get; private set; }

		public string DelayOnText
		{
			get => _delayOnText;
			set
			{
				_delayOnText = value;
			}
		}

		public string DelayOffText
		{
			get => _delayOffText;
			set
			{
				_delayOffText = value;
			}
		}

		public string DelayUnits
		{
			get => _delayUnits;
			set
			{
				_delayUnits = value;
			}
		}

		public uint NonVolatileGroupId => 0;

		public EnumerationDescriptor[] InputEnumerations => _inputEnumerations;

		public string InputSelector1InitialValue => _inputSelector1InitalValue;

		public string InputSelector2InitialValue => _inputSelector2InitalValue;

		public string InputSelector3InitialValue => _inputSelector3InitalValue;

		public string UnaryOperator1InitialValue => _unaryOperator1InitalValue;

		public string UnaryOperator2InitialValue => _unaryOperator2InitalValue;

		public string UnaryOperator3InitialValue => _unaryOperator3InitalValue;

		public string BinaryOperator1InitialValue => _binaryOperator1InitalValue;

		public string BinaryOperator2InitialValue => _binaryOperator2InitalValue;

		public string DelayOnInitialValue => _delayOnInitalValue;

		public string DelayOffInitialValue => _delayOffInitalValue;

		public bool AllowSettingsCreationFromDefaultValues
		{
			get
			{
				// True only when all ten initial value strings are non-null. ParseInitialValues
				// assigns all ten together, so this normally means an InitialValue element was
				// parsed.
				return _inputSelector1InitalValue != null &&
					   _inputSelector2InitalValue != null &&
					   _inputSelector3InitalValue != null &&
					   _unaryOperator1InitalValue != null &&
					   _unaryOperator2InitalValue != null &&
					   _unaryOperator3InitalValue != null &&
					   _binaryOperator1InitalValue != null &&
					   _binaryOperator2InitalValue != null &&
					   _delayOnInitalValue != null &&
					   _delayOffInitalValue != null;
			}
		}

		#endregion

		/// <summary>
		/// Compares name, communication properties, security levels, description, delay texts and
		/// units, and the three input enumerations slot by slot. Initial values play no part in
		/// equality.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is LogicManagerDescriptor otherDescriptor))
			{
				// The base class here is object, so any argument that is not a
				// LogicManagerDescriptor, including null, compares by reference and yields false.
				return base.Equals(obj);
			}

			return _name.Equals(otherDescriptor._name) &&
				   _communicationProperties.Equals(otherDescriptor._communicationProperties) &&
				   _readSecurityLevel.Equals(otherDescriptor._readSecurityLevel) &&
				   _writeSecurityLevel.Equals(otherDescriptor._writeSecurityLevel) &&
				   string.Equals(_description, otherDescriptor._description) &&
				   string.Equals(_delayOnText, otherDescriptor._delayOnText) &&
				   string.Equals(_delayOffText, otherDescriptor.DelayOffText) &&
				   _delayUnits.Equals(otherDescriptor._delayUnits) &&
				   _inputEnumerations[0].Equals(otherDescriptor._inputEnumerations[0]) &&
				   _inputEnumerations[1].Equals(otherDescriptor._inputEnumerations[1]) &&
				   _inputEnumerations[2].Equals(otherDescriptor._inputEnumerations[2]);
		}

		/// <summary>
		/// Uses only the name, which Equals also requires to match, so equal descriptors always
		/// hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			return _name.GetHashCode();
		}

		public void Compare(LogicManagerDescriptor otherDescriptor, ISidDifferencesCallback sidDifferencesCallback)
		{
			var differences = new List<ParameterDifferenceType>();

			// Only descriptors with the same name are compared; a pair with different names
			// produces no callback.
			if (Equals(otherDescriptor.Name, Name))
			{
				if (ReadSecurityLevel != otherDescriptor.ReadSecurityLevel ||
					WriteSecurityLevel != otherDescriptor.WriteSecurityLevel)
				{
					differences.Add(ParameterDifferenceType.Security);
				}

				// A change in the delay texts or units, or in any enumeration slot (compared
				// pairwise with Equals, in order), counts as a data type change.
				if (DelayOnText != otherDescriptor.DelayOnText ||
					DelayOffText != otherDescriptor.DelayOffText ||
					DelayUnits != otherDescriptor.DelayUnits ||
					!InputEnumerations.SequenceEqual(otherDescriptor.InputEnumerations))
				{
					differences.Add(ParameterDifferenceType.DataType);
				}

				// The callback fires at most once per call, with both categories in one list when
				// both apply.
				if (differences.Count > 0)
				{
					sidDifferencesCallback.ParameterChanged(this, otherDescriptor, differences);
				}
			}
		}

		/// <summary>
		/// Writes 14 bytes: two UInt16 delays, three bytes packing the operator codes as nibbles, a
		/// zero pad byte, then three UInt16 input selector values. Elements 2 to 6 must be numeric
		/// codes, while elements 7 to 9 are translated through the matching input enumeration.
		/// </summary>
		public void WriteValueToStream(TextValue value, DataStream dataStream)
		{
			if (value.ElementCount != ElementCount)
			{
				throw new ArgumentException("invalid value");
			}

			ushort delayOn = value[0].AsUShort();
			dataStream.WriteUInt16(delayOn);

			ushort delayOff = value[1].AsUShort();
			dataStream.WriteUInt16(delayOff);

			// Element 2 goes in the high nibble and element 3 in the low nibble; for example, 2
			// and 5 give 0x25.
			var operators1 = (byte)(value[2].AsUInt() << 4 | value[3].AsUInt());
			dataStream.WriteUInt8(operators1);

			var operators2 = (byte)(value[4].AsUInt() << 4 | value[5].AsUInt());
			dataStream.WriteUInt8(operators2);

			// Element 6 has no partner, so the low nibble is zero; for example, 3 gives 0x30.
			var operators3 = (byte)(value[6].AsUInt() << 4);
			dataStream.WriteUInt8(operators3);

			// Pad byte, which ReadValueFromStream reads and discards.
			dataStream.WriteUInt8(0);

			// GetValue maps the selector text to its number in the first input enumeration, and
			// the cast narrows it to 16 bits.
			var inputSelect1 = (ushort) _inputEnumerations[0].GetValue(value[7]);
			dataStream.WriteUInt16(inputSelect1);

			var inputSelect2 = (ushort) _inputEnumerations[1].GetValue(value[8]);
			dataStream.WriteUInt16(inputSelect2);

			var inputSelect3 = (ushort) _inputEnumerations[2].GetValue(value[9]);
			dataStream.WriteUInt16(inputSelect3);
		}

		/// <summary>
		/// Reads the same 14-byte layout back into ten elements in WriteValueToStream's order. Each
		/// element, selectors included, is the decimal text of the stored number.
		/// </summary>
		public TextValue ReadValueFromStream(DataStream dataStream)
		{
			var elements = new List<TextValue>
			{
				new TextValue(dataStream.ReadUInt16().ToString()),
				new TextValue(dataStream.ReadUInt16().ToString())
			};

			uint value = dataStream.ReadUInt8();
			// Splits the byte into its high and low nibbles; for example, 0x25 gives "2" and then
			// "5".
			elements.Add(new TextValue((value >> 4).ToString()));
			elements.Add(new TextValue((0x0F & value).ToString()));

			value = dataStream.ReadUInt8();
			elements.Add(new TextValue((value >> 4).ToString()));
			elements.Add(new TextValue((0x0F & value).ToString()));

			value = dataStream.ReadUInt8();
			// Only the high nibble of the third operator byte carries a code, so its low nibble is
			// dropped.
			elements.Add(new TextValue((value >> 4).ToString()));
			dataStream.ReadUInt8(); // padByte

			elements.Add(new TextValue(dataStream.ReadUInt16().ToString()));
			elements.Add(new TextValue(dataStream.ReadUInt16().ToString()));
			elements.Add(new TextValue(dataStream.ReadUInt16().ToString()));

			return new TextValue(elements.ToArray());
		}

		/// <summary>
		/// Accepts attributes in any order and traces unknown ones. An InEnum attribute that names
		/// an enumeration missing from the dictionary leaves its slot null, which ends in the
		/// Missing attributes exception.
		/// </summary>
		private void ParseAttributes(XmlNode logicMgrNode, string namePrefix, IDictionary enumerationDescriptors)
		{
			XmlNode nameNode = null;
			XmlNode handleNode = null;
			foreach (XmlNode node in logicMgrNode.Attributes)
			{
				if (node.Name.Equals("Name"))
				{
					nameNode = node;
				}
				else if (node.Name.Equals("Handle"))
				{
					handleNode = node;
				}
				else if (node.Name.Equals("InEnum1"))
				{
					if (enumerationDescriptors.Contains(node.Value))
					{
						_inputEnumerations[0] = (EnumerationDescriptor) enumerationDescriptors[node.Value];
					}
				}
				else if (node.Name.Equals("InEnum2"))
				{
					if (enumerationDescriptors.Contains(node.Value))
					{
						_inputEnumerations[1] = (EnumerationDescriptor) enumerationDescriptors[node.Value];
					}
				}
				else if (node.Name.Equals("InEnum3"))
				{
					if (enumerationDescriptors.Contains(node.Value))
					{
						_inputEnumerations[2] = (EnumerationDescriptor) enumerationDescriptors[node.Value];
					}
				}
				else if (node.Name.Equals("DelayOnText"))
				{
					_delayOnText = node.Value;
				}
				else if (node.Name.Equals("DelayOffText"))
				{
					_delayOffText = node.Value;
				}
				else if (node.Name.Equals("DelayUnits"))
				{
					_delayUnits = node.Value;
				}
				else
				{
					Trace($"Unexpected attribute ({node.Name})");
				}
			}

			// Name, all three enumerations and the three delay strings are required, while Handle
			// is optional.
			if (nameNode == null ||
				_inputEnumerations[0] == null ||
				_inputEnumerations[1] == null ||
				_inputEnumerations[2] == null ||
				_delayOnText == null ||
				_delayOffText == null ||
				_delayUnits == null)
			{
				throw new FormatException("Missing attributes");
			}

			// Dots inside the name are doubled so they stay distinct from the single dots that
			// GetNamePrefix puts between namespace levels; for example, prefix "A." with name
			// "x.y" gives "A.x..y".
			_name = new ParameterName(namePrefix + nameNode.Value.Replace(".", ".."));

			if (handleNode != null)
			{
				// XmlConvert.ToUInt32 throws FormatException on non-numeric text, and Parse then
				// drops this descriptor.
				_communicationProperties = new CommunicationProperties(XmlConvert.ToUInt32(handleNode.Value), null, null);
			}
		}

		/// <summary>
		/// Handles child elements in document order and traces unknown ones. The descriptor must
		/// end with communication properties, taken either from this element set or from the Handle
		/// attribute.
		/// </summary>
		private void ParseSubElements(XmlNode logicMgrNode)
		{
			foreach (XmlNode child in logicMgrNode.ChildNodes)
			{
				if (child.Name.Equals("Security"))
				{
					ParseSecurityElement(child);
				}
				else if (child.Name.Equals("CommunicationProperties"))
				{
					_communicationProperties = CommunicationProperties.Parse(child);
				}
				else if (child.Name.Equals("Description"))
				{
					_description = child.InnerText;
				}
				else if (child.Name.Equals("InitialValue"))
				{
					ParseInitialValues(child);
				}
				else
				{
					Trace($"Unsupported Element ({child.Name})");
				}
			}

			if (_communicationProperties == null)
			{
				throw new FormatException("Missing CommunicationProperties");
			}
		}

		/// <summary>
		/// Expects exactly ten tokens separated by single spaces; for example, "10 20 1 2 3 4 5 0 1
		/// 2" gives delay on 10, delay off 20, then the operators and selectors. Repeated spaces
		/// produce empty tokens and change the count.
		/// </summary>
		private void ParseInitialValues(XmlNode initialValueNode)
		{
			string[] elements = initialValueNode.InnerText.Split(' ');

			if (elements.Length != ElementCount)
			{
				throw new FormatException("LogicManagerDescriptor InitialValue element count is incorrect.");
			}

			var preferredValues = new List<string>();

			_delayOnInitalValue = elements[0];
			preferredValues.Add(_delayOnInitalValue);

			_delayOffInitalValue = elements[1];
			preferredValues.Add(_delayOffInitalValue);

			_unaryOperator1InitalValue = elements[2];
			preferredValues.Add(_unaryOperator1InitalValue);

			_binaryOperator1InitalValue = elements[3];
			preferredValues.Add(_binaryOperator1InitalValue);

			_unaryOperator2InitalValue = elements[4];
			preferredValues.Add(_unaryOperator2InitalValue);

			_binaryOperator2InitalValue = elements[5];
			preferredValues.Add(_binaryOperator2InitalValue);

			_unaryOperator3InitalValue = elements[6];
			preferredValues.Add(_unaryOperator3InitalValue);

			// Selector tokens are stored as names from the matching input enumeration, so both
			// InitialValue and these fields hold names rather than numbers.
			_inputSelector1InitalValue = PreferredEnumeratedInitialValue(elements[7], 0);
			preferredValues.Add(_inputSelector1InitalValue);

			_inputSelector2InitalValue = PreferredEnumeratedInitialValue(elements[8], 1);
			preferredValues.Add(_inputSelector2InitalValue);

			_inputSelector3InitalValue = PreferredEnumeratedInitialValue(elements[9], 2);
			preferredValues.Add(_inputSelector3InitalValue);

			InitialValue = new TextValue(preferredValues.ToArray(), CultureInfo.InvariantCulture);
		}

		private string PreferredEnumeratedInitialValue(string initialValue, int inputEnumerationIndex)
		{
			return _inputEnumerations[inputEnumerationIndex].GetName(new TextValue(initialValue));
		}

		/// <summary>
		/// Each Security element sets one level, and the write level is kept at least as high as
		/// the read level whatever order the elements arrive in. For example, Write 2 then Read 5
		/// leaves both at 5, and Read 3 then Write 1 leaves write at 3. A missing Level counts as
		/// 0, and a missing or unknown Operation is only traced.
		/// </summary>
		private void ParseSecurityElement(XmlNode securityNode)
		{
			string operation = string.Empty;
			int level = 0;

			foreach (XmlNode node in securityNode.Attributes)
			{
				if (node.Name.Equals("Operation"))
				{
					operation = node.Value;
				}
				else if (node.Name.Equals("Level"))
				{
					// Non-numeric text makes XmlConvert throw FormatException, which drops the
					// whole descriptor.
					level = XmlConvert.ToInt32(node.Value);
				}
				else
				{
					Trace($"Unexpected security attribute ({node.Name})");
				}
			}

			if (operation.Equals("Read"))
			{
				_readSecurityLevel = level;
				_writeSecurityLevel = Math.Max(_readSecurityLevel, _writeSecurityLevel);
			}
			else if (operation.Equals("Write"))
			{
				_writeSecurityLevel = Math.Max(_readSecurityLevel, level);
			}
			else
			{
				Trace($"Unsupported Security Operation ({operation})");
			}
		}

		/// <summary>
		/// _name is still null while attributes are being parsed, so the parentheses in the message
		/// are then empty.
		/// </summary>
		private void Trace(string message)
		{
			System.Diagnostics.Trace.WriteLine($"{message} in LogicManager ({_name}).", "SID Parser");
		}
	}
}
