/*
 * Describes an integer data type whose values are shown and entered as names from an
 * EnumerationDescriptor. Reading takes the integer through the base IntegerDescriptor and replaces
 * it with the matching name. Writing maps a name or number back to its integer before the base
 * writes it. Range limits, comparison, parsing and primitive conversion all delegate to the
 * enumeration, and the boolean flag only changes the Servlink type id.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Runtime.Serialization;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
	[Serializable, JsonObject(MemberSerialization.OptIn)]
	public class EnumeratedIntegerDescriptor : IntegerDescriptor, ISerializable
	{
		#region Member Variables

		[JsonProperty(PropertyName = "Enumeration")] 
		private EnumerationDescriptor _enumeration;

		[JsonProperty(PropertyName = "IsBoolean")]
		private bool _isBoolean;

		#endregion

		[JsonConstructor]
		internal EnumeratedIntegerDescriptor()
		{
		}

		/// <summary>
		/// This is the boolean form. base(8, false) passes size 8 and unsigned, in the order the
		/// three-argument constructor uses, and _isBoolean is set only here or when deserialized.
		/// </summary>
		public EnumeratedIntegerDescriptor(EnumerationDescriptor enumeration)
			: base(8, false)
		{
			this._enumeration = enumeration;
			_isBoolean = true;
		}

		public EnumeratedIntegerDescriptor(int size, EnumerationDescriptor enumeration, bool isSigned)
			: base(size, isSigned)
		{
			this._enumeration = enumeration;
		}

		#region Serialization
		protected EnumeratedIntegerDescriptor(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			this._enumeration = (EnumerationDescriptor)info.GetValue("_enumeration", typeof(EnumerationDescriptor));
			info.TryGet("_isBoolean", ref this._isBoolean);
		}
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("_enumeration", this._enumeration);
			info.AddValue("_isBoolean", this._isBoolean);
		}
		#endregion

		#region Properties

		public EnumerationDescriptor Enumeration
		{
			get { return this._enumeration; }
			set { this._enumeration = value; }
		}

		#endregion

		/// <summary>
		/// A non-analog enumeration limits values to its smallest element value, so elements 0, 1
		/// and 4 give the text "0". An analog one uses the plain integer limits of the base type.
		/// </summary>
		public override RangeLimitDescriptor DefaultMinimumRangeLimit()
		{
			if (!this._enumeration.IsAnalog)
			{
				return new RangeLimitDescriptor(true, new TextValue(this._enumeration.MinimumValue));
			}
			return base.DefaultMinimumRangeLimit();
		}

		public override RangeLimitDescriptor DefaultMaximumRangeLimit()
		{
			if (!this._enumeration.IsAnalog)
			{
				return new RangeLimitDescriptor(true, new TextValue(this._enumeration.MaximumValue));
			}
			return base.DefaultMaximumRangeLimit();
		}

		/// <summary>
		/// Any element name and any integer within the int range parse, because the enumeration
		/// makes up an element for unknown integers; other text throws, which gives false.
		/// </summary>
		public override bool CanParse(TextValue inputValue)
		{
			try
			{
				this._enumeration.GetValue(inputValue);
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}

		public bool IsValidValue(TextValue initialValue, RangeLimitDescriptor minimum, RangeLimitDescriptor maximum)
		{
			return this.CanParse(initialValue);
		}

		public override int Compare(TextValue value1, TextValue value2)
		{
			return this._enumeration.Compare(value1, value2);
		}

		/// <summary>
		/// With elements Off=0 and On=1 and else text "Unknown", the input "3" resolves to value 3,
		/// which has no element, so GetName returns "Unknown". Text that cannot be resolved at all
		/// falls back to the else text or, without one, the input unchanged.
		/// </summary>
		public override string Format(TextValue value, string numberFormat, IFormatProvider provider)
		{
			try
			{
				return this._enumeration.GetName(this._enumeration.GetValue(value), provider);
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.WriteLine("EnumeratedIntegerDescriptor.Format(): " + e.Message);
				return this._enumeration.ElseText != null ? this._enumeration.ElseText : value.ToString();
			}
		}

		public override TextValue ReadValueFromStream(DataStream dataStream)
		{
			TextValue rawValue = base.ReadValueFromStream(dataStream);
            return new TextValue(this.Format(rawValue, null, CultureInfo.InvariantCulture));
		}

		public override void WriteValueToStream(TextValue value, DataStream dataStream)
		{
			// The resolved integer is turned back into text in the input's own culture before the
			// base writes it; with the elements above, "On" becomes "1".
			TextValue enumValue = new TextValue(this._enumeration.GetValue(value).ToString(value.CultureInfo), value.CultureInfo);
			base.WriteValueToStream(enumValue, dataStream);
		}

		public override void WriteServlinkTypeIdToStream(DataStream dataStream)
		{
			if (_isBoolean)
			{
				new BooleanDescriptor(this.Size).WriteServlinkTypeIdToStream(dataStream);
			}
			else
			{
				base.WriteServlinkTypeIdToStream(dataStream);
			}
		}

		public override string FormatValue(IFormattable value, CultureInfo cultureInfo)
		{
			TextValue displayValue = new TextValue(value.ToString(null, cultureInfo), cultureInfo);
			int intValue = this._enumeration.GetValue(displayValue);
			return this._enumeration.GetName(intValue, cultureInfo);
		}

		public override bool SupportsTextSearch
		{
			get { return true; }
		}

		public override Type PrimitiveType
		{
			get { return typeof(long); }
		}

		public override System.IConvertible ConvertToPrimitive(TextValue value)
		{
			return this._enumeration.ConvertToPrimitive(value);
		}

		#region Equals

		public override bool Equals(object obj)
		{
			EnumeratedIntegerDescriptor d = obj as EnumeratedIntegerDescriptor;

			if (d == null)
			{
				return false;
			}

			return base.Equals(d) && this.Enumeration.Equals(d.Enumeration);
		}

		public override int GetHashCode()
		{
			// Uses only the base hash, which stays consistent with Equals because equal
			// descriptors are also equal in the base comparison.
			return base.GetHashCode();
		}

		#endregion
	}
}
