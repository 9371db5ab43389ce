/*
 * Describes a named set of name–value pairs used to show integers as names. It is parsed from a
 * SID Enumeration element, built from lists or dictionaries, or restored through ISerializable or
 * Json.NET. Lookups go by number, by name, or by text that may hold either, and each lookup treats
 * unknown input differently. An optional else text names every number without an element. The XML
 * parser sets the analog flag only when there is no else text, and the flag makes
 * EnumeratedIntegerDescriptor fall back to plain integer range limits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Newtonsoft.Json;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    [Serializable, JsonObject(MemberSerialization.OptIn)]
    public class EnumerationDescriptor : ISerializable
	{
		#region Members

		[JsonProperty(PropertyName = "Name")] 
		private readonly ParameterName _name;

		[JsonProperty(PropertyName = "ElseText")] 
		private string _elseText;

        [JsonProperty(PropertyName = "Elements")]
		private readonly EnumerationElement[] _elements;

		/// <summary>
		/// Created on first read of NullEnumerationDescriptor and reused afterwards.
		/// </summary>
		private static EnumerationDescriptor _nullEnumerationDescriptor;

		#endregion

		#region Static Methods

		/// <summary>
		/// Adds the descriptor keyed by its escaped name. A FormatException from a missing name, a
		/// duplicate element name or a malformed element is logged and the enumeration is skipped.
		/// A repeated enumeration name makes Hashtable.Add throw to the caller.
		/// </summary>
		public static void Parse(XmlNode enumerationNode, Hashtable enumerationDescriptors, string namePrefix)
		{
			try
			{
				EnumerationDescriptor enumerationDescriptor = new EnumerationDescriptor(enumerationNode, namePrefix);
				enumerationDescriptors.Add(enumerationDescriptor.Name.EscapedName, enumerationDescriptor);
			}
			catch (FormatException fex)
			{
				Trace.WriteLine("Invalid EnumerationDescriptor: " + fex.Message);
			}
		}

		#endregion

		#region Constructors/Serialization

		[JsonConstructor]
		protected EnumerationDescriptor()
		{
		}

		public EnumerationDescriptor(XmlNode enumerationNode, string namePrefix)
		{
			bool isAnalog = false;
			foreach (XmlNode enumAttribute in enumerationNode.Attributes)
			{
				if (enumAttribute.Name.Equals("Name"))
				{
					this._name = new ParameterName(namePrefix + enumAttribute.Value);
				}
				else if (enumAttribute.Name.Equals("Else"))
				{
					this._elseText = enumAttribute.Value;
				}
				else if (enumAttribute.Name.Equals("Analog"))
				{
					isAnalog = XmlConvert.ToBoolean(enumAttribute.Value);
				}
				else
				{
					Trace.WriteLine(string.Format("Unexpected attribute ({0}) in Enumeration ({1}) in SID file.", enumAttribute.Name, this._name), "SID Parser");
				}
			}
			if (this._name == null)
			{
				Trace.WriteLine(string.Format("Missing Name attribute in Enumeration definition for {0} in SID file.", this._name), "SID Parser");
				throw new FormatException("Missing attribute(s) in Enumeration definition in SID file.");
			}

			// Keyed by element name so a repeated name is caught; equal values under different
			// names are allowed.
			var elements = new System.Collections.Generic.Dictionary<string, EnumerationElement>();
			foreach (XmlNode enumChild in enumerationNode.ChildNodes)
			{
				if (enumChild.Name.Equals("Element"))
				{
					EnumerationElement element = this.ParseElement(enumChild);
					if (elements.ContainsKey(element.Name))
					{
						throw new FormatException("Duplicate names in Enumeration definition");
					}
					elements.Add(element.Name, element);
				}
				else
				{
					Trace.WriteLine(string.Format("Unsupported element ({0}) found in Enumeration ({1}) in SID file.", enumChild.Name, this._name), "SID Parser");
				}
			}
			this._elements = elements.Values.ToArray();
			// Analog only when Analog is true and no Else attribute was given, so an else text
			// overrides the analog flag.
			if (this._elseText == null & isAnalog)
			{
				IsAnalog = true;
			}
		}

		public EnumerationDescriptor(string name, IEnumerable<EnumerationElement> elements)
			: this(name, elements, null)
		{
		}

		public EnumerationDescriptor(string name, IEnumerable<EnumerationElement> elements, string elseText)
		{
			// A null or empty name maps to the shared null parameter name.
			_name = string.IsNullOrEmpty(name) ? ParameterName.NullParameterName : new ParameterName(name);
			_elements = elements.ToArray();
			_elseText = elseText;
		}

		public EnumerationDescriptor(string name, IDictionary elements)
			: this(name, ToEnumerable(elements), null)
		{
		}

		public EnumerationDescriptor(string name, IDictionary elements, string elseText)
			: this(name, elements)
		{
			_elseText = elseText;
		}

		/// <summary>
		/// Each key must be a string and each value an int, or the casts throw
		/// InvalidCastException; order follows the dictionary's enumeration.
		/// </summary>
		private static IEnumerable<EnumerationElement> ToEnumerable(IDictionary dict)
		{
			var list = new List<EnumerationElement>();
			foreach (var obj in dict)
			{
				DictionaryEntry entry = (DictionaryEntry) obj;
				list.Add(new EnumerationElement((string)entry.Key, (int)entry.Value));
			}
			return list;
		}

		#region Serialization
		/// <summary>
		/// A stream may lack the else text, translations and analog flag, so those are read only if
		/// present. The elements may have been stored as an array, ArrayList or ListDictionary, and
		/// each form is turned into an array.
		/// </summary>
		protected EnumerationDescriptor(SerializationInfo info, StreamingContext context)
		{
			this._name = (ParameterName)info.GetValue("_name", typeof(ParameterName));

			if (info.Exists("_elseText"))
			{
				this._elseText = info.GetString("_elseText");
			}

            if (info.Exists("Translations"))
            {
                this.Translations = info.GetValue("Translations", typeof (object));
            }

            if (info.Exists("IsAnalog"))
            {
                this.IsAnalog = info.GetBoolean("IsAnalog");
            }

            object elementsObject = info.GetValue("_elements", typeof (object));

			if (elementsObject is EnumerationElement[])
			{
				this._elements = (EnumerationElement[])elementsObject;
			}
			else if (elementsObject is ArrayList)
			{
				this._elements = (EnumerationElement[])((ArrayList)elementsObject).ToArray(typeof(EnumerationElement));
			}
			else if (elementsObject is System.Collections.Specialized.ListDictionary)
			{
				this._elements = ToEnumerable((System.Collections.Specialized.ListDictionary)elementsObject).ToArray();
			}
			else
			{
				throw new InvalidCastException("unexpected serialized type for " + GetType().FullName + "._elements");
			}
		}

		/// <summary>
		/// Writes the element array, so a round trip through the serialization constructor takes
		/// its array branch.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("_name", this._name);
			info.AddValue("_elements", this._elements);
			info.AddValue("_elseText", this._elseText);
		    info.AddValue("Translations", this.Translations);
		    info.AddValue("IsAnalog", this.IsAnalog);
		}

		#endregion
		#endregion

		#region Properties

		[JsonProperty(PropertyName = "Translations")]
		public object Translations { get; set; }

        public static EnumerationDescriptor NullEnumerationDescriptor
		{
			get
			{
				if (_nullEnumerationDescriptor == null)
				{
					_nullEnumerationDescriptor = new EnumerationDescriptor(string.Empty, new EnumerationElement[0]);
				}
				return _nullEnumerationDescriptor;
			}
		}

		public ParameterName Name
		{
			get { return this._name; }
		}

		/// <summary>
		/// Null for an empty enumeration, otherwise the first stored element.
		/// </summary>
		public EnumerationElement DefaultInitialValue
		{
			get
			{
				if (this._elements.Length == 0)
				{
					return null;
				}
				return this._elements[0];
			}
		}

		public string MinimumValue
		{
			get
			{
				// Starts at int.MaxValue so any element lowers it. With no elements the text is
				// "2147483647", and MaximumValue likewise gives "-2147483648".
				int minimumValue = int.MaxValue;
				foreach (EnumerationElement enumValue in this._elements)
				{
					minimumValue = Math.Min(enumValue.Value, minimumValue);
				}
				return minimumValue.ToString();
			}
		}

		public string MaximumValue
		{
			get
			{
				int maximumValue = int.MinValue;
				foreach (EnumerationElement enumValue in this._elements)
				{
					maximumValue = Math.Max(enumValue.Value, maximumValue);
				}
				return maximumValue.ToString();
			}
		}

		[JsonProperty(PropertyName = "IsAnalog")]
		public bool IsAnalog { get; set; }
		#endregion

		/// <summary>
		/// Number lookup does not throw: an unknown number gets a new element named by the else
		/// text or by the number itself. For 7 with no else text, that element is ("7", 7).
		/// </summary>
		public EnumerationElement GetEnumElement(int value)
		{
			foreach (EnumerationElement element in this._elements)
			{
				if (element.Value == value)
				{
					return element;
				}
			}
			return new EnumerationElement(_elseText != null ? _elseText : value.ToString(), value);
		}

		/// <summary>
		/// Name-only lookup with exact, case-sensitive comparison; unknown names throw
		/// ArgumentException.
		/// </summary>
		public EnumerationElement GetEnumElement(string value)
		{
			foreach (EnumerationElement element in this._elements)
			{
				if (element.Name == value)
				{
					return element;
				}
			}

			throw new ArgumentException("Invalid enumeration element " + value);
		}

		public override bool Equals(object obj)
		{
			EnumerationDescriptor ed = obj as EnumerationDescriptor;

			if (ed == null || !this._name.Equals(ed._name) || this._elements.Length != ed._elements.Length ||
			    this._elseText != ed._elseText)
			{
				return false;
			}

			// Element pairs must match position by position, so the same pairs in another order
			// compare unequal.
			for (int i = 0; i < this._elements.Length; i++)
			{
				if (!ed._elements[i].Equals(this._elements[i]))
				{
					return false;
				}
			}

			return true;
		}

		public override int GetHashCode()
		{
			// The name is left out of the hash; descriptors equal under Equals still hash alike
			// because their elements and else text match in order.
			return this._elements.Aggregate(0, (hash, element) => hash * 31 + element.GetHashCode()) ^ (_elseText == null ? 0 : _elseText.GetHashCode());
		}

		#region Properties

		public EnumerationElement[] Elements
		{
			get { return this._elements; }
		}

		public string ElseText
		{
			get { return this._elseText; }
		}

		#endregion

		#region Util methods

		/// <summary>
		/// The provider argument is not used.
		/// </summary>
		public string GetName(int integerValue, IFormatProvider provider)
		{
			return GetEnumElement(integerValue).Name;
		}

		public string GetName(TextValue nameOrInteger)
		{
			return GetEnumElement(nameOrInteger).Name;
		}

		public int GetValue(TextValue textValue)
		{
			return GetEnumElement(textValue).Value;
		}

		/// <summary>
		/// Uses EnumerationElement.Equals, so both name and value must match.
		/// </summary>
		public bool IsDefined(EnumerationElement element)
		{
			return _elements.Contains(element);
		}

		/// <summary>
		/// Matches names only, not numbers; null text gives false.
		/// </summary>
		public bool IsDefined(TextValue text)
		{
			if (text == null)
			{
				return false;
			}

			foreach(EnumerationElement element in _elements)
			{
				if(element.Name == text.ToString())
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Both texts resolve through the private TextValue lookup, so names and numbers can be
		/// mixed. With Off=0 and On=1, "On" against "0" compares 1 with 0 and gives a positive
		/// result; unresolvable text throws ArgumentException.
		/// </summary>
		public int Compare(TextValue name1, TextValue name2)
		{
			long valueToCompare1 = this.GetValue(name1);
			long valueToCompare2 = this.GetValue(name2);
			return valueToCompare1.CompareTo(valueToCompare2);
		}
		#endregion
		#region Enumeration Element parsing/helper methods

		/// <summary>
		/// Both Name and Value are required. A non-integer Value makes XmlConvert.ToInt32 throw
		/// FormatException, which Parse catches like the missing-attribute case.
		/// </summary>
		private EnumerationElement ParseElement(XmlNode elementNode)
		{
			string name = null;
			int value = 0;
			bool valueSet = false;
			foreach (XmlNode elementAttribute in elementNode.Attributes)
			{
				if (elementAttribute.Name.Equals("Name"))
				{
					name = elementAttribute.Value;
				}
				else if (elementAttribute.Name.Equals("Value"))
				{
					value = XmlConvert.ToInt32(elementAttribute.Value);
					valueSet = true;
				}
				else
				{
					Trace.WriteLine(string.Format("Unexpected Enumeration Element attribute ({0}) in Enumeration ({1}) in SID file.", elementAttribute.Name, this._name), "SID Parser");
				}
			}

			if (name == null || !valueSet)
			{
				Trace.WriteLine(string.Format("Missing attribute(s) in Enumeration Element definition in Enumeration ({0}) in SID file.", this._name), "SID Parser");
				throw new FormatException(string.Format("Missing attribute(s) in Enumeration Element definition in Enumeration ({0}) in SID file.", this._name));
			}

			return new EnumerationElement(name, value);
		}
		#region Enumeration element lookup methods

		/// <summary>
		/// The text is parsed as an integer in its own culture, and the first element matching by
		/// name or by value wins. Otherwise an integer that fits in int yields a new element named
		/// by the text, so "7" gives ("7", 7). Other text, or an out-of-range number such as
		/// "5000000000", throws ArgumentException.
		/// </summary>
		private EnumerationElement GetEnumElement(TextValue text)
		{
			long longValue;
			bool isInteger = long.TryParse(text.ToString(), NumberStyles.Integer, text.CultureInfo, out longValue);
			
			foreach (EnumerationElement element in this._elements)
			{
				if (element.Name.Equals(text.ToString()) || (isInteger && element.Value == longValue))
				{
					return element;
				}
			}

			if (isInteger && (longValue <= Int32.MaxValue) && (longValue >= Int32.MinValue))
			{
				return new EnumerationElement(text.ToString(), (int)longValue);
			}

			throw new ArgumentException();
		}

		/// <summary>
		/// Unresolvable text that equals the else text comes back as that plain string; anything
		/// else goes to value.AsLong().
		/// </summary>
		internal IConvertible ConvertToPrimitive(TextValue value)
		{
			try
			{
				EnumerationElement element = this.GetEnumElement(value);
				return new EnumerationConvertible(element.Value, element.Name);
			}
			catch (ArgumentException)
			{
				if (value.ToString().Equals(this._elseText))
				{
					return this._elseText;
				}
				return new EnumerationConvertible(value.AsLong(), value.ToString());
			}
		}

		#endregion
        #endregion

        #region EnumerationElement

		[Serializable, JsonObject(MemberSerialization.OptIn)]
		public class EnumerationElement : IEquatable<EnumerationElement>
		{
			[JsonProperty(PropertyName = "Value")] 
			private readonly int _value;

			[JsonProperty(PropertyName = "Name")] 
			private readonly string _name;

			[JsonConstructor]
			private EnumerationElement()
			{
			}

			/// <summary>
			/// Rejecting a null name keeps _name non-null for Equals and GetHashCode on instances
			/// built here.
			/// </summary>
			public EnumerationElement(string name, int value)
			{
				if (name == null)
				{
					throw new ArgumentNullException();
				}
				this._value = value;
				this._name = name;
			}

			public int Value
			{
				get { return this._value; }
			}

			public string Name
			{
				get { return this._name; }
			}

			public override string ToString()
			{
				return this.Name;
			}

			public bool Equals(EnumerationElement other)
			{
				return ReferenceEquals(this, other) || (other != null && this._value == other._value && this._name.Equals(other._name));
			}

			public override bool Equals(object obj)
			{
				return Equals(obj as EnumerationElement);
			}

			public override int GetHashCode()
			{
				// Hashes the joined text, so ("a1", 2) and ("a", 12) both hash "a12"; this only
				// costs collisions, since Equals compares the fields apart.
				return (_name + _value).GetHashCode();
			}
		}

		#endregion
	}
}
