/*
 * Describes a SID string type by three things: its text encoding, its maximum byte size without
 * the terminating null, and whether maximum-length strings carry a null terminator. It uses these
 * to validate text, to describe input limits and to move values through a DataStream. A descriptor
 * can come from a SID XML node, from an encoding and size, or from a ServiceLink type id byte.
 * Binary serialization and Json.NET both store a SerializableEncoding instead of the Encoding and
 * rebuild _encoding from it once the fields are set; they may then take one null's byte count off
 * _maxSize. IsValid is the single check behind CanParse, IsPartialInputValid and CreateValue.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Xml;
using Obtanix.Utility;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Obtanix.Sid.Descriptors
{
   /// <summary>
   /// Describes a SID string data type.
   /// </summary>
   [Serializable]
   [JsonObject(MemberSerialization.OptIn)]
   public class StringDescriptor : IBasicDataTypeDescriptor, IDeserializationCallback, ISerializable
   {
      /// <summary>
      /// This size includes the null, so BuildDescriptor produces an ASCII descriptor with a
      /// MaxSize of 127.
      /// </summary>
      private const int DefaultMaximumByteCount = 128;
      /// <summary>
      /// The only type id BuildDescriptor accepts, and the byte that WriteServlinkTypeIdToStream
      /// writes.
      /// </summary>
      const byte StringServlinkTypeId = 80;

      /// <summary>
      /// Once construction or restoring has finished, _maxSize does not include the terminating
      /// null's bytes.
      /// </summary>
      [JsonProperty(PropertyName = "MaxSize")]
      private int _maxSize;
      [JsonProperty(PropertyName = "Encoding")]
      private SerializableEncoding _serializableEncoding;
      /// <summary>
      /// ASCII until a constructor or a deserialization callback replaces it.
      /// </summary>
      private Encoding _encoding = Encoding.ASCII;

      // optimization support for serialization. Values are normally serialized to be the
      // last read value. Since we don't want to change this, we assume a value is initialized
      // correctly and queue its serialization if its null in OnDeserialization. That allows
      // us to effectively override the OnDeserialization routine. This allows the ctor to
      // call this class without fear of re-initializing the _encoding class.
      private bool _maxSizeSetOnDeserialization = false;
      /// <summary>
      /// Readonly, yet still assigned in the constructors, including by ref from the binary
      /// deserialization constructor.
      /// </summary>
      [JsonProperty(PropertyName = "NullTerminateMaxLengthStrings")]
      private readonly bool _nullTerminateMaxLengthStrings = true;
      /// <summary>
      /// Set only by the parameterless constructor. The OnDeserialized callback therefore acts on
      /// instances built by Json.NET and returns at once for binary ones, which OnDeserialization
      /// handles instead.
      /// </summary>
      private bool _isJsonDeserialization = false;

      /// <summary>
      /// Invoked at the end of deserialization from the JSON file.
      /// </summary>
      /// <param name="context">The StreamingContext</param>
      [OnDeserialized]
      public void Deserialized(StreamingContext context)
      {
         if (!_isJsonDeserialization)
            return;

         // The encoding is rebuilt here because only the SerializableEncoding is stored in JSON.
         _encoding = _serializableEncoding.GetEncoding();

         // The parameterless constructor always sets this flag, so on the JSON path the stored
         // MaxSize is kept as it is and no null size is subtracted.
         if (!_maxSizeSetOnDeserialization)
         {
            _maxSize -= _encoding.GetByteCount("\0");
         }
      }

      /// <summary>
      /// Creates a <see cref="Obtanix.Sid.Descriptors.StringDescriptor"/> with storage for a trailing null character from provided max size.
      /// </summary>
      /// <param name="encoding">The string encoding.</param>
      /// <param name="maxSizeWithNull">Max size of the string descriptor (including space for trailing null character).</param>
      /// <returns>A <see cref="Obtanix.Sid.Descriptors.StringDescriptor"/>.</returns>
      public static StringDescriptor CreateWithNullInMaxSize(Encoding encoding, int maxSizeWithNull)
      {
         // For example, ASCII with 128 gives 127, while UTF-16 (Encoding.Unicode) with 128 gives
         // 126 because its null takes two bytes.
         var maxSizeWithoutNull = maxSizeWithNull - encoding.GetByteCount("\0");
         return new StringDescriptor(encoding, maxSizeWithoutNull);
      }

      /// <summary>
      /// Constructs an instance of the StringDescriptor class that encompases the specified character encoding and maximum size.
      /// </summary>
      /// <param name="encoding">The preconstructed Encoding class to use when dealing with input strings.</param>
      /// <param name="maxSize">The maximum number of bytes that are to be passed</param>
      public StringDescriptor(Encoding encoding, int maxSize)
      {
         // Unlike CreateWithNullInMaxSize, maxSize is taken as already excluding the null. Null
         // termination keeps its default of true.
         _encoding = encoding;
         _serializableEncoding = new SerializableEncoding(_encoding);
         _maxSize = maxSize;
      }

      /// <summary>
      /// This is used only by json serialization as json serialization is not able to
      /// call our (internal) constructors
      /// </summary>
      [JsonConstructor]
      public StringDescriptor()
      {
         // we could have defaulted the _maxSize to whatever DefaultMaximumByteCount constructor above uses, however we need to determine
         // if the _maxSize was normalized before deserialization or after, so we just flag it here
         _maxSizeSetOnDeserialization = true;

         // This is to know if we are being deserialized from JSON. Since we have a constructor here
         // with no properties, it could be used from anywhere to create an instance of this class
         // however we want to override the normal deserialization process and do it in a specific
         // place (Deserialized callback)
         _isJsonDeserialization = true;
      }

      /// <summary>
      /// Constructs an instance of the StringDescriptor from a StringDataType.
      /// </summary>
      /// <param name="dataTypeNode">The StringDataType from which to construct the StringDescriptor.</param>
      /// <param name="nullTerminateMaxLengthStrings">If max length strings are to be null terminated.</param>
      /// <param name="schemaVersion">The schema version of the file.</param>
      public StringDescriptor(XmlNode dataTypeNode, bool nullTerminateMaxLengthStrings, int schemaVersion)
      {
         //Default Encoding when reading is "ASCII", so that the SIDs before Schema 21 don't need the MaxSize Attribute
         string encodingName = "ASCII";

         // Without a MaximumSize attribute _maxSize stays 0, and for schemas before 22 the
         // subtraction below makes it negative, so HasWriteCapacity is false.
         foreach (XmlNode attribute in dataTypeNode.Attributes)
         {
            if (attribute.Name.Equals("MaximumSize"))
            {
               _maxSize = XmlConvert.ToInt32(attribute.Value);
            }
            else if (attribute.Name.Equals("Encoding"))
            {
               encodingName = attribute.Value;
            }
            else
            {
               Trace.WriteLine("Unexpected attribute in String definition.", "SID Parser");
            }
         }

         // The encoding name is resolved through EncodingMap, and ASCII is used when there is no
         // Encoding attribute.
         _encoding = EncodingMap.GetEncoding(encodingName);
         _serializableEncoding = new SerializableEncoding(_encoding);

         // For SIDs before 2.2 The MaximumSize attribute had the null termination end caps included.
         if (schemaVersion >= 22)
         {
            // Schema 22 and later store the size without the null and follow the file-wide setting
            // for terminating maximum-length strings.
            _nullTerminateMaxLengthStrings = nullTerminateMaxLengthStrings;
         }
         else
         {
            // MaximumSize counted the null here, so its byte count is removed: MaximumSize 32 in
            // ASCII becomes 31. The terminate flag keeps its default of true.
            _maxSize -= _encoding.GetByteCount("\0");
         }
      }

      /// <summary>
      /// Deserialization constructor.
      /// </summary>
      /// <param name="info">The SerializationInfo</param>
      /// <param name="context">The StreamingContext</param>
      private StringDescriptor(SerializationInfo info, StreamingContext context)
      {
         // Placeholder until OnDeserialization rebuilds the encoding from _serializableEncoding.
         _encoding = Encoding.ASCII;
         _maxSize = info.GetInt32("_maxSize");
         _serializableEncoding = info.Get<SerializableEncoding>("_encoding");
         // The flag takes TryGet's result. If the data holds _nullTerminateMaxLengthStrings, the
         // stored size is used as it is. If not, OnDeserialization subtracts one null's byte count
         // and the terminate flag keeps its default of true.
         _maxSizeSetOnDeserialization = info.TryGet("_nullTerminateMaxLengthStrings", ref _nullTerminateMaxLengthStrings);
      }

      /// <summary>
      /// IDeserialization callback
      /// </summary>
      /// <param name="sender">SerializationInfo</param>
      public void OnDeserialization(object sender)
      {
         // Runs after the whole object graph is restored, when _serializableEncoding is ready to
         // give back the encoding.
         _encoding = _serializableEncoding.GetEncoding();
         if (!_maxSizeSetOnDeserialization)
         {
            _maxSize -= _encoding.GetByteCount("\0");
         }
      }

      /// <summary>
      /// UI Serialization routine for the object.
      /// </summary>
      /// <param name="info">The SerializationInfo</param>
      /// <param name="context">The StreamingContext</param>
      public void GetObjectData(SerializationInfo info, StreamingContext context)
      {
         // The terminate flag is always written, so data written here reads back with its size
         // unchanged.
         info.AddValue("_maxSize", _maxSize);
         info.AddValue("_nullTerminateMaxLengthStrings", _nullTerminateMaxLengthStrings);
         info.AddValue("_encoding", _serializableEncoding);
      }

      /// <summary>
      /// Gets the maximum size of the descriptor in number of bytes (this is the glyphic maximum (number of glyphs to be displayed), unless the encoding is UTF8 in which case thisis the byte maximum.
      /// </summary>
      public int MaxSize
      {
         get { return _maxSize; }
      }

      /// <summary>
      /// Gets the maximum size of the descriptor in number of bytes before schema 22.
      /// </summary>
      public int PreSidSchema22MaxSize
      {
         // For example, ASCII with MaxSize 31 gives 32, and UTF-16 with MaxSize 30 gives 32.
         get { return MaxSize + _encoding.GetByteCount("\0"); }
      }


 
      /// <summary>
      /// Gets the number of null-terminated bytes that will read or written.
      /// </summary>
      public int ByteCount
      {
         get
         {
            // Without null termination the field width is MaxSize; with it, room for one null is
            // added, so ASCII with MaxSize 31 gives 32.
            if (!_nullTerminateMaxLengthStrings)
               return MaxSize;
            else
               return MaxSize + _encoding.GetByteCount("\0");
         }
      }
      
      /// <summary>
      /// Gets the maximum number of glyphs that can be displayed.
      /// </summary>
      public int MaxCharacterCount
      {
         get
         {
            // If we have this descriptor, we can display at least one full character of UTF8 encoding.
            // If we had a constructor that took UTF8 encoding, we would want to return "3" here...
            if (_encoding is UTF8Encoding)
            {
               // For UTF-8 one byte per character is assumed, which gives the largest possible
               // count.
               return MaxCharCount(1);
            }
            else
            {
               return MaxCharCount(BytesPerCharacter);
            }
         }
      }

      /// <summary>
      /// True if this descriptor has the write capacity for storing data; false otherwise.
      /// </summary>
      public bool HasWriteCapacity
      {
         // A size of zero or less leaves no room for text.
         get { return _maxSize > 0; }
      }

      /// <summary>
      /// Gets a value indicating whether values of this type support text search.
      /// </summary>
      /// <remarks>
      /// Always returns true for this type.
      /// </remarks>
      public bool SupportsTextSearch
      {
         get { return true; }
      }

      /// <summary>
      /// Determines if the specified object is equal to this object.
      /// </summary>
      /// <param name="other">The object to compare to current object.</param>
      /// <returns>True if the specified object is equal to the current object; otherwise, false.</returns>
      public override bool Equals(object other)
      {
         StringDescriptor otherDescriptor = other as StringDescriptor;
         if ((otherDescriptor != null) && otherDescriptor._maxSize.Equals(_maxSize))
         {
            // Encodings are compared by code page, so two encodings with the same code page but
            // different settings count as equal.
            if (otherDescriptor._encoding.CodePage.Equals(_encoding.CodePage))
            {
               return otherDescriptor._nullTerminateMaxLengthStrings.Equals(_nullTerminateMaxLengthStrings);
            }
         }
         return false;
      }

      /// <summary>
      /// Gets a unique hashcode for this object.
      /// </summary>
      /// <returns>A hashcode of this object.</returns>
      public override int GetHashCode()
      {
         return _encoding.CodePage ^ _maxSize;
      }

      /// <summary>
      /// Gets a string describing the StringDescriptor.
      /// </summary>
      /// <returns>A string describing the StringDescriptor.</returns>
      public override string ToString()
      {
         // The text starts with the full type name from object.ToString, followed by the encoding
         // object's own text and the MaxSize.
         return string.Format("{0} - Encoding: {1}, MaxSize: {2}", base.ToString(), _encoding, _maxSize);
      }

      /// <summary>
      /// Returns the encoding as a string (handling the special case of UTF8).
      /// </summary>
      /// <returns>The encoding.</returns>
      public string EncodingAsSidString()
      {
         return EncodingMap.GetEncodingString(_encoding);
      }

      /// <summary>
      /// Determines if the given value is valid for this descriptor's encoding and max size.
      /// </summary>
      /// <param name="value">The string value to test for validity.</param>
      /// <returns>True if the string is valid for encoding; false otherwise.</returns>
      public bool IsValid(string value)
      {
         // GetBytes throws ArgumentNullException for a null value. The round-trip comparison below
         // rejects characters the encoding cannot hold; for example ASCII turns "é" into "?",
         // which no longer equals the input.
         byte[] byteRepresentation = _encoding.GetBytes(value);

         // Test for round-trip correctness.  Since UTF-8 is too loosey-goosey with it's encoding, we
         // have to check if the put characters are really what's returned.
         if (!value.Equals(_encoding.GetString(byteRepresentation)))
            return false;

         // test for length.
         if (byteRepresentation.Length > MaxSize)
            return false;

         // Reaching here means the text round-trips and its encoded bytes, without any null
         // terminator or preamble, fit within MaxSize.
         return true;
      }

      /// <summary>
      /// Creates a string describing this data type's maximum limits.
      /// </summary>
      /// <returns>A string describing this type's maximum limits.</returns>
      /// <remarks>
      /// The string this descriptor creates is a friendly version backing it up to an end user.
      /// </remarks>
      public string WriteConstraintAsString()
      {
         // If we have UTF8 encoding, we can display 1..3 characters.
         if (_encoding is UTF8Encoding)
         {
            // Three bytes per character give the lower bound and one byte the upper. For example,
            // UTF-8 with MaxSize 30 and no preamble reads "Enter up to 10..30 characters".
            return string.Format("Enter up to {0}..{1} characters.  Limit varies with different characters.",
                                 MaxCharCount(3), MaxCharCount(1));
         }
         else
         {
            // For example, UTF-16 with MaxSize 62 and its two-byte preamble allows (62 - 2) / 2 =
            // 30 characters.
            return string.Format("Enter up to {0} characters.",
                                 MaxCharCount(BytesPerCharacter));
         }
      }

      /// <summary>
      /// Gets the default minimum range limit, typically used for range attribute validation.
      /// </summary>
      /// <returns>N/A; always null for this class type.</returns>
      /// <remarks>
      /// This type does not support split range limits, so this method will always return null.
      /// </remarks>
      public RangeLimitDescriptor DefaultMinimumRangeLimit()
      {
         return null;
      }

      /// <summary>
      /// Gets the default maximum range limit, typically used for range attribute validation.
      /// </summary>
      /// <returns>N/A; always null for this class type.</returns>
      /// <remarks>
      /// This type does not support split range limits, so this method will always return null.
      /// </remarks>
      public RangeLimitDescriptor DefaultMaximumRangeLimit()
      {
         return null;
      }

      /// <summary>
      /// Determines if the provided inputValue is acceptable for this string.
      /// </summary>
      /// <param name="inputValue">The input value upon which to perform validation.</param>
      /// <returns>True if the inputValue is valid, false otherwise.</returns>
      public bool CanParse(TextValue inputValue)
      {
         // Throws if inputValue is null, since AsString is called on it.
         return (IsValid(inputValue.AsString()));
      }

      /// <summary>
      /// Overridden to detect whether the provided value is a valid partial input value.
      /// </summary>
      /// <param name="inputValue">The present input string (a substring of a full input string) to be tested for partial validity.</param>
      /// <returns>True if the inputValue is a valid partial input string, false otherwise.</returns>
      public bool IsPartialInputValid(TextValue inputValue)
      {
         // Partial input gets the same check as a full value, because any valid partial string is
         // itself checked for encoding and length.
         return (IsValid(inputValue.AsString()));
      }

      /// <summary>
      /// Test for constraint by range limits.
      /// </summary>
      /// <param name="minimum">The lower range limit.</param>
      /// <param name="maximum">The upper range limit.</param>
      /// <returns>False for this data type.</returns>
      /// <remarks>
      /// String type is mapped directly to MaxSize, which is an integer that has no upper limit.
      /// However, UTF8 throws a monkey-wrench into the gears, as we know we can display at least one character.
      /// </remarks>
      public bool IsRangeConstrained(RangeLimitDescriptor minimum, RangeLimitDescriptor maximum)
      {
         // Length is enforced by IsValid and not through range limits, so this type never reports
         // range constraints.
         return false;
      }

      /// <summary>
      /// Writes this value to the supplied data stream.
      /// </summary>
      /// <param name="value">The value to write to the data stream.</param>
      /// <param name="dataStream">the DataStream to write the value to.</param>
      public void WriteValueToStream(TextValue value, DataStream dataStream)
      {
         // Write based upon whether the max length strings are given a null terminator or not.
         if (_nullTerminateMaxLengthStrings == true)
         {
            // The null-terminated form leaves the byte layout to DataStream.WriteString. The other
            // form passes ByteCount, which equals MaxSize when no terminator is used, as the
            // bound.
            dataStream.WriteString(value.AsString(), _encoding);
         }
         else
         {
            dataStream.WriteBoundedString(value.AsString(), _encoding, ByteCount);
         }
      }

      /// <summary>
      /// Reads the next value from the supplied data stream.
      /// </summary>
      /// <param name="dataStream">The DataStream from which to read the value.</param>
      /// <returns>The value that was read from the stream.</returns>
      public TextValue ReadValueFromStream(DataStream dataStream)
      {
         // Reading always uses ReadString with the descriptor's encoding, whatever the terminate
         // setting.
         return new TextValue(dataStream.ReadString(_encoding));
      }

      /// <summary>
      /// Writes the serialized ServiceLink type ID of this type to the supplied data stream.
      /// </summary>
      /// <param name="dataStream">The DataStream to which to write the ServiceLink type ID.</param>
      public void WriteServlinkTypeIdToStream(DataStream dataStream)
      {
         dataStream.WriteUInt8(StringServlinkTypeId);
      }

      /// <summary>
      /// Compares two TextValues.
      /// </summary>
      /// <param name="value1">Value being compared.</param>
      /// <param name="value2">Value being compared.</param>
      /// <returns>The string comparison between the two TextValues.</returns>
      public int Compare(TextValue value1, TextValue value2)
      {
         // string.Compare with no options compares using the current culture.
         return string.Compare(value1.AsString(), value2.AsString());
      }

      /// <summary>
      /// Creates a TextValue containing the provided string value.
      /// </summary>
      /// <param name="value">The string value used to create the TextValue.</param>
      /// <returns>An initialized TextValue with the given value.</returns>
      /// <exception cref="ArgumentException">If the given value is invalid according to either encoding or Descriptor constraints.</exception>
      public TextValue CreateValue(string value)
      {
         // Throws ArgumentException when the text does not encode cleanly or does not fit, instead
         // of returning an unusable value.
         TextValue outValue = new TextValue(value);
         if (!CanParse(outValue))
         {
            throw new ArgumentException("Invalid value");
         }
            
         return outValue;
      }

      /// <summary>
      /// Gets the type descriptor's primitive type
      /// </summary>
      public Type PrimitiveType
      {
         get { return typeof (string); }
      }

      /// <summary>
      /// Converts this value to a primitive value of <see cref="PrimitiveType"/>.
      /// </summary>
      /// <param name="value">The value to convert.</param>
      /// <returns>The string held by the value.</returns>
      public IConvertible ConvertToPrimitive(TextValue value)
      {
         return value.AsString();
      }

      /// <summary>
      /// Gets the primitive type sample value
      /// </summary>
      public object PrimitiveSampleValue
      {
         get { return string.Empty; }
      }

      private int MaxCharCount(int bytesPerCharacter)
      {
         // The preamble bytes, if the encoding has any, are taken off first, and integer division
         // rounds down. For example, ASCII has no preamble, so MaxSize 31 gives 31 characters.
         return (_maxSize - _encoding.GetPreamble().Length)/bytesPerCharacter;
      }

      private int BytesPerCharacter
      {
         get
         {
            // Every encoding other than ASCII is counted at two bytes per character here; UTF-8
            // callers pass their own byte counts instead.
            if (_encoding is ASCIIEncoding)
            {
               return 1;
            }
            else
            {
               return 2;
            }
         }
      }

      /// <summary>
      /// Creates an initialized instance of a <see cref="StringDescriptor"/>
      /// </summary>
      /// <param name="servlinkTypeId">the ServLink type id as read from the SID file.</param>
      /// <returns>an initialized instance of <see cref="StringDescriptor"/>, or <c>null</c> if servlinkTypeId does not equal <seealso cref="StringServlinkTypeId"/>.</returns>
      public static IDataTypeDescriptor BuildDescriptor(byte servlinkTypeId)
      {
         // Any other type id yields null. The accepted id yields an ASCII descriptor with MaxSize
         // 127 that null-terminates maximum-length strings.
         if (servlinkTypeId != StringServlinkTypeId)
            return null;

         return CreateWithNullInMaxSize(Encoding.ASCII, DefaultMaximumByteCount);
      }
   }
}
