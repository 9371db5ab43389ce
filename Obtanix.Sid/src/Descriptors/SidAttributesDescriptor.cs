/*
 * Reads and checks the attributes on the root ServiceInterfaceDefinition element of a SID file,
 * leaving the reader on that element for further parsing. The constructor first verifies the XML
 * declaration and the root element name. ParseAttributes then walks the attributes, converts the
 * typed ones and afterwards enforces the required ones: the schema location, the identifier and
 * the specification. Values that are not given keep the field defaults. Equality and hashing cover
 * every parsed value except the one settable flag.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml;

namespace Obtanix.Sid.Descriptors
{
   /// <summary>
   /// Contains information about the global attributes in a given SID file.
   /// </summary>
   public class SidAttributesDescriptor
   {
      private string _specification, _appDescription;
      private int _schemaVersion, _sidSpecVersion;
      private ApplicationIdentifier _identifier;
      /// <summary>
      /// Stays null when the file has no IdentifierAddress attribute.
      /// </summary>
      private uint? _identifierAddress;
      /// <summary>
      /// Defaults used when the root element leaves out the matching attribute: 32-bit handles,
      /// most significant byte first, null-terminated maximum-length strings and no strict
      /// compatibility.
      /// </summary>
      private int _handleSize = 32;
      private bool _isMostSignificantByteFirst = true, _strictSpecificationCompatibility = false;
      private bool _nullTerminateMaxLengthString = true;

      /// <summary>
      /// Initializes a new instance of the SidAttributesDescriptor class.
      /// </summary>
      /// <param name="xmlReader">The XmlReader from which to dump the attributes.</param>
      /// <exception cref="XmlException">If there are unexpected or missing attributes in the xml reader.</exception>
      public SidAttributesDescriptor(XmlReader xmlReader)
      {
         // The first Read must land on the XML declaration, so a file that begins with a comment,
         // with whitespace or with the root element itself is rejected.
         xmlReader.Read();
         if (xmlReader.NodeType != XmlNodeType.XmlDeclaration)
         {
            throw new XmlException("Missing declaration element in SID file.");
         }
         // IsStartElement moves past non-content nodes to the next element and checks its name,
         // which leaves the reader on the root element for ParseAttributes.
         if (!xmlReader.IsStartElement("ServiceInterfaceDefinition"))
         {
            throw new XmlException("Missing ServiceInterfaceDefinition tag");
         }
         ParseAttributes(xmlReader);
      }

      private void ParseAttributes(XmlReader xmlReader)
      {
         if ((!xmlReader.HasAttributes))
         {
            throw new XmlException("Missing ServiceInterfaceDefinition attributes");
         }

         string sidSchema = null;
         // Attribute names are compared exactly, so the schema attribute must carry the xsi prefix
         // as written. Unknown attributes are ignored without any trace message.
         while (xmlReader.MoveToNextAttribute())
         {
            if (xmlReader.Name.Equals("Specification"))
            {
               _specification = xmlReader.Value;
            }
            else if (xmlReader.Name.Equals("xsi:noNamespaceSchemaLocation"))
            {
               sidSchema = xmlReader.Value;
            }
            else if (xmlReader.Name.Equals("Identifier"))
            {
               _identifier = ApplicationIdentifier.CreateFromSidFile(xmlReader.Value, ".sid");
            }
            else if (xmlReader.Name.Equals("IdentifierAddress"))
            {
               // XmlConvert.ToUInt32 throws on negative, non-numeric or too large text.
               _identifierAddress = XmlConvert.ToUInt32(xmlReader.Value);
            }
            else if (xmlReader.Name.Equals("ApplicationDescription"))
            {
               _appDescription = xmlReader.Value;
            }
            else if (xmlReader.Name.Equals("Version"))
            {
               _sidSpecVersion = XmlConvert.ToInt32(xmlReader.Value);
            }
            else if (xmlReader.Name.Equals("HandleSize"))
            {
               // Only the exact text "32bit" gives 32; any other value, including a misspelling,
               // gives 40.
               if (xmlReader.Value.Equals("32bit"))
               {
                  _handleSize = 32;
               }
               else
               {
                  _handleSize = 40;
               }
            }
            else if (xmlReader.Name.Equals("IsMostSignificantByteFirst"))
            {
               _isMostSignificantByteFirst = XmlConvert.ToBoolean(xmlReader.Value);
            }
            else if (xmlReader.Name.Equals("StrictSpecificationCompatibility"))
            {
               _strictSpecificationCompatibility = XmlConvert.ToBoolean(xmlReader.Value);
            }
            else if (xmlReader.Name.Equals("NullTerminateMaxLengthStrings"))
            {
               _nullTerminateMaxLengthString = XmlConvert.ToBoolean(xmlReader.Value);
            }
         }

         // Moves the reader from the last attribute back to the element, so the caller can go on
         // to read the element's content.
         xmlReader.MoveToElement();

         // The required checks run only after every attribute has been read, so the order of
         // attributes in the file does not matter.
         if (string.IsNullOrEmpty(sidSchema))
         {
            throw new XmlException("Invalid SID file. Unsupported schema version.");
         }
         // The value must match Sid<digits>.xsd as a whole; for example "Sid22.xsd" gives 22. A
         // value with a folder path or another name yields no digits, and int.Parse throws
         // FormatException.
         _schemaVersion = ParseSchemaVersion(sidSchema);

         // A default-constructed ApplicationIdentifier counts as missing, just like null.
         if (_identifier == null || _identifier.Equals(new ApplicationIdentifier()))
         {
            throw new XmlException("Missing SID Identifier in SID file.");
         }

         if (string.IsNullOrEmpty(_specification))
         {
            throw new XmlException("Invalid SID file; missing specification.");
         }


         // Falls back to the identifier's text, so the description is never null or empty after
         // parsing.
         if (string.IsNullOrEmpty(_appDescription))
         {
            _appDescription = _identifier.ToString();
         }
      }

      /// <summary>
      /// Gets the specification of the SID file.
      /// </summary>
      public string Specification
      {
         get { return _specification; }
      }

      /// <summary>
      /// Gets the schema version of the SID file.
      /// </summary>
      public int SchemaVersion
      {
         get { return _schemaVersion; }
      }

      /// <summary>
      /// Gets the application description presented to users of the SID file.
      /// </summary>
      public string ApplicationDescription
      {
         get { return _appDescription; }
      }

      /// <summary>
      /// Gets the Identifier of the CPU in which this sid file works.
      /// </summary>
      /// <remarks>
      /// This value is only present for SIDs that use IEEE234 protocol.
      /// </remarks>
      public ApplicationIdentifier Identifier
      {
         get { return _identifier; }
      }

      /// <summary>
      /// Gets the memory address of the Byte that holds the Identifier value.
      /// </summary>
      /// <remarks>
      /// This value is only present for SIDs that use IEEE234 protocol.
      /// </remarks>
      public uint? IdentifierAddress
      {
         get { return _identifierAddress; }
      }

      /// <summary>
      /// Gets the handle size.
      /// </summary>
      public int HandleSize
      {
         get { return _handleSize; }
      }

      /// <summary>
      /// Gets the SID specification version.
      /// </summary>
      public int SidSpecVersion
      {
         get { return _sidSpecVersion; }
      }

      /// <summary>
      /// Gets a value indicating whether the most significant byte is contained first in the SID file.
      /// </summary>
      public bool IsMostSignificantByteFirst
      {
         get { return _isMostSignificantByteFirst; }
      }

      /// <summary>
      /// Gets or sets a value indicating strict cross-vendor compatibility should be applied to the sid file.
      /// </summary>
      public bool StrictSpecificationCompatibility
      {
         set { _strictSpecificationCompatibility = value; }
         get { return _strictSpecificationCompatibility; }
      }

      /// <summary>
      /// True if fixed length strings are to be null terminated; false otherwise.
      /// </summary>
      public bool NullTerminateMaxLengthString
      {
         get { return _nullTerminateMaxLengthString; }
      }


      /// <summary>
      /// Determines if the specified object is equal to this object.
      /// </summary>
      /// <param name="obj">The object to compare to current object.</param>
      /// <returns>True if the specified object is equal to the current object; otherwise, false.</returns>
      public override bool Equals(object obj)
      {
         SidAttributesDescriptor descriptor = obj as SidAttributesDescriptor;

         if (descriptor == null)
         {
            return false;
         }

         // Compares the specification, schema version, description, identifier, address, handle
         // size, spec version, byte order and null termination. StrictSpecificationCompatibility
         // is left out here and in GetHashCode, so calling its setter never changes equality. The
         // specification and description are never empty after parsing, so calling Equals on them
         // does not throw for parsed instances.
         if (_specification.Equals(descriptor._specification) && _schemaVersion.Equals(descriptor._schemaVersion) &&
             _appDescription.Equals(descriptor._appDescription))
         {
            if (_identifier.Equals(descriptor._identifier) && _identifierAddress == descriptor._identifierAddress &&
                _handleSize == descriptor._handleSize && _sidSpecVersion == descriptor._sidSpecVersion &&
                _isMostSignificantByteFirst == descriptor._isMostSignificantByteFirst &&
                NullTerminateMaxLengthString == descriptor.NullTerminateMaxLengthString)
               return true;
         }

         return false;
      }

      /// <summary>
      /// Gets a unique hashcode for this object.
      /// </summary>
      /// <returns>A hashcode of this object.</returns>
      public override int GetHashCode()
      {
         // Combines the same values that Equals compares, using XOR; a nullable address with no
         // value contributes 0.
         return _specification.GetHashCode() ^ _schemaVersion.GetHashCode() ^ _appDescription.GetHashCode() ^
                _identifier.GetHashCode() ^ _identifierAddress.GetHashCode() ^ _handleSize.GetHashCode() ^
                _sidSpecVersion.GetHashCode() ^ _isMostSignificantByteFirst.GetHashCode() ^ NullTerminateMaxLengthString.GetHashCode();
      }


      /// <summary>
      /// Returns the schema version of a SID file, given its name.
      /// </summary>
      /// <param name="sidSchema">The name of the SID schema in the form Sid?.xsd</param>
      /// <returns>The schema version.</returns>
      private static int ParseSchemaVersion(string sidSchema)
      {
         // The sidSchema parameter is of the form Sid19.xsd.  We want to pull out the 19.
         return int.Parse(Regex.Match(sidSchema, "^Sid(\\d+)\\.xsd$").Groups[1].Value);
      }
   }
}
