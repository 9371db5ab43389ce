/*
 * Represents a hierarchical parameter name as one escaped string, in which a single period
 * separates the parts and a period inside a part is written as two periods. Static helpers build
 * and split such strings, AddSubordinate appends escaped parts, and DisplayName, AsArray and
 * LastSubName give the readable and split forms. Equality, hashing and ordering all work on the
 * escaped string, and ParameterNameConverter maps a name to and from that same string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Obtanix.Sid.Descriptors
{
    [Serializable]
    [TypeConverter(typeof (ParameterNameConverter))]
    [JsonObject(MemberSerialization.OptIn)]
    public class ParameterName : ISerializable, IComparable
    {
        public const string PropertyDescription =
            "The name of the parameter associated with this component. The name is hiearchical and " +
            "the parts of the name are separated with a period ('.').  Periods within a name are " +
            "represented with two periods ('..'). Parameter names are defined by the device application.";

        private const string Delimiter = ".";
        private const char DelimiterChar = '.';
        private const string EscapeSequence = "..";

        [JsonProperty(PropertyName = "DelimitedName")] 
        private string _delimitedName = string.Empty;

        [JsonConstructor]
        public ParameterName()
        {
        }

        /// <summary>
        /// An instance with no parts, shared by every user of this field.
        /// </summary>
        public static ParameterName NullParameterName = new ParameterName();

        public ParameterName(string escapedName)
        {
            if (escapedName != null)
            {
                _delimitedName = escapedName;
            }
        }

        public ParameterName(ParameterName other)
        {
            _delimitedName = other._delimitedName;
        }

        public virtual ParameterName Clone()
        {
            return new ParameterName(this);
        }

        /// <summary>
        /// Concatenate a string name onto the end of a parameter name.
        /// </summary>
        /// <param name="prefix">the parameter name to be prefixed</param>
        /// <param name="suffix">the new, postfixed to the prefix parameter's name</param>
        public ParameterName(ParameterName prefix, string suffix) : this(prefix)
        {
            AddSubordinate(suffix);
        }


        public static string EscapeName(string name)
        {
            // Doubles every period, so "a.b" becomes "a..b".
            return name.Replace(Delimiter, EscapeSequence);
        }

        public static string ConcatinateWithDelimiter(string name1, string name2)
        {
            // Joins the two strings without escaping them, so callers must pass parts that are
            // already escaped.
            return name1 + Delimiter + name2;
        }

        public static string ConcatinateWithDelimiter(string[] names)
        {
            // Escapes each part before joining; the array must hold at least one element.
            var result = EscapeName(names[0]);
            for (int i = 1; i < names.Length; i++)
            {
                result += Delimiter + EscapeName(names[i]);
            }
            return result;
        }

        /// <summary>
        /// Walks the string once. A period followed by another period adds one literal period and
        /// skips the second, a period followed by anything else ends the current part, and a period
        /// in the last position is kept as a literal. For "a..b.c" this yields "a.b" and then "c";
        /// a leading single period yields an empty first part, and an empty string yields an empty
        /// array.
        /// </summary>
        public static string[] UnconcatinateWithDelimiter(string escapedName)
        {
            var names = new List<string>();
            string unescapedString = String.Empty;

            for (int i = 0; i < escapedName.Length; i++)
            {
                if (escapedName[i] == DelimiterChar && i < escapedName.Length - 1)
                {
                    if (escapedName[i + 1] == DelimiterChar)
                    {
                        i++;
                        unescapedString += escapedName[i];
                    }
                    else
                    {
                        names.Add(unescapedString);
                        unescapedString = String.Empty;
                    }
                }
                else
                {
                    unescapedString += escapedName[i];
                }

            }

            if (unescapedString.Length > 0) names.Add(unescapedString);

            return names.ToArray();
        }


        #region Serialization
        /// <summary>
        /// Constructor used during deserialization.
        /// </summary>
        /// <param name="info">The serialized data.</param>
        /// <param name="context">The context of this serialization.</param>
        public ParameterName(SerializationInfo info, StreamingContext context)
        {
            _delimitedName = info.GetString("_delimitedName");
        }

        /// <summary>
        /// Used by the serialization machinery to get the data from this object.
        /// </summary>
        /// <param name="info">Container for the serialized data.</param>
        /// <param name="context">The context of this serialization.</param>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("_delimitedName", _delimitedName);
        }

        #endregion

        public virtual string EscapedName
        {
            get
            {
                return _delimitedName;
            }
        }

        [Browsable(false)]
        public string[] AsArray
        {
            get { return UnconcatinateWithDelimiter(EscapedName); }
        }

        [Browsable(false)]
        public string DisplayName
        {
            get
            {
                // Turns each escaped double period back into one, so the readable form no longer
                // shows which periods separate parts: "a..b.c" displays as "a.b.c".
                return EscapedName.Replace(EscapeSequence, Delimiter);
            }
        }


        [Browsable(false)]
        public string LastSubName
        {
            get
            {
                var nameArray = AsArray;
                // A name with no parts gives the empty string.
                return nameArray.Length == 0 ? string.Empty : nameArray[nameArray.Length - 1];
            }
        }


        public void AddSubordinate(string name)
        {
            // Null or empty parts are ignored. Any other part is escaped and appended, with a
            // separator added only when the name already has content.
            if (string.IsNullOrEmpty(name)) return;

            //Escape the delimiter in the added string.
            var escapedName = name.Replace(Delimiter, EscapeSequence);

            //Delimit if not the first addition.
            if (string.IsNullOrEmpty(_delimitedName))
            {
                _delimitedName = escapedName;
            }
            else
            {
                _delimitedName = _delimitedName + Delimiter + escapedName;
            }
        }

        public override bool Equals(object other)
        {
            var pName = other as ParameterName;
            if (pName == null)
                return false;
            // Compares the escaped strings ordinally and case-sensitively, and GetHashCode hashes
            // the same string, so the two agree.
            return EscapedName.Equals(pName.EscapedName);
        }

        public override int GetHashCode()
        {
            return EscapedName.GetHashCode();
        }

        public override string ToString()
        {
            return DisplayName;
        }

        public int CompareTo(object other)
        {
            var otherParameterName = other as ParameterName;
            // Anything that is not a ParameterName sorts after this name. Otherwise the escaped
            // strings are compared using the current culture's rules.
            if (otherParameterName == null) return -1;
            return EscapedName.CompareTo(otherParameterName.EscapedName);
        }
    }

    public class ParameterNameConverter : TypeConverter
    {
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof (string) || base.CanConvertTo(context, destinationType);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value,
            Type destinationType)
        {
            if (destinationType == typeof (string) &&
                value is ParameterName)
            {
                // Converts to the escaped form rather than the display form, so the string
                // round-trips through ConvertFrom.
                return ((ParameterName)value).EscapedName;
            }
            else
            {
                return base.ConvertTo(context, culture, value, destinationType);
            }
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof (string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var val = value as string;
            if (val == null)
            {
                return base.ConvertFrom(context, culture, value);
            }
            else
            {
                // The incoming string is taken as already escaped and is not escaped again.
                return new ParameterName(val);
            }
        }
    }
}
