/*
 * Builds a descriptor for one structure-typed parameter from a StructureItem XML element, from a
 * binary-serialization stream or from direct arguments, and can write it back out as XML. XML
 * parsing runs in a fixed order: attributes supply Name and the StructureDescriptor, then child
 * elements use those to parse the initial value and security, and then one field descriptor per
 * structure field is created and registered in a shared Hashtable. Bit-field fields are expanded
 * into their individual bit descriptors, so FieldParameterDescriptors is a flattened list.
 * CreateValue goes the other way, assembling a whole structure value from per-field values.
 * Compare reports access, security and field-layout differences to a callback.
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
using Newtonsoft.Json.Converters;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// Describes a &lt;StructureItem&gt; element in a SID file.
    /// </summary>
    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class StructureParameterDescriptor : IParameterDescriptor, ISerializable, IEquatable<StructureParameterDescriptor>
    {
        /// <summary>
        /// Defaults to uint.MaxValue, which AsXml treats as unset and leaves out of the output; the
        /// XML constructor replaces it only when a NonVolatileGroupId element is present.
        /// </summary>
        [JsonProperty(PropertyName = "NonVolatileGroupId")]
        private uint _nonVolatileGroupId = uint.MaxValue;

        /// <summary>
        /// Serialized to JSON by enum name. It drives IsReadOnly and IsSetting, and it is passed
        /// down to every field and bit-field descriptor built from this item.
        /// </summary>
        [JsonProperty(PropertyName = "Access")] [JsonConverter(typeof(StringEnumConverter))]
        private AccessType _access;

        /// <summary>
        /// A plain field appears here once, while a bit-fields field is replaced by the descriptors
        /// its BitFieldsDescriptor creates. Stays null when the argument constructor is called with
        /// buildFieldParameterDescriptors false.
        /// </summary>
        [JsonProperty(PropertyName = "FieldParameterDescriptors")]
        private ParameterDescriptor[] _fieldParameterDescriptors;

        /// <summary>
        /// Parses the given element and adds it to the dictionary.
        /// If the definition is invalid, errors are written to the debug log and the entry is not added to the dictionary.
        /// </summary>
        public static void Parse(XmlNode structureNode, IDictionary<ParameterName, StructureParameterDescriptor> structureParameterDescriptors, IDictionary<string, StructureDescriptor> structureDescriptors, Hashtable parameterDescriptors, string namePrefix)
        {
            // Only FormatException is caught and traced, so a malformed item is skipped and the
            // caller can carry on with the next one. Other exceptions reach the caller, such as
            // the ArgumentException that Add throws for a name already present. Field descriptors
            // are registered in parameterDescriptors inside the constructor, before the structure
            // itself is added here.
            try
            {
                var descriptor = new StructureParameterDescriptor(structureNode, structureDescriptors, parameterDescriptors, namePrefix);
                structureParameterDescriptors.Add(descriptor.Name, descriptor);
            }
            catch (FormatException ex)
            {
                Trace.WriteLine(@"Invalid StructureItemDescriptor: " + ex.Message);
            }
        }
        
        [JsonConstructor]
        public StructureParameterDescriptor()
        {}

        /// <summary>
        /// IsHidden is left false. When buildFieldParameterDescriptors is true, field descriptors
        /// are registered in a new Hashtable that nothing else holds, so they are reachable only
        /// through FieldParameterDescriptors.
        /// </summary>
        public StructureParameterDescriptor(ParameterName name, CommunicationProperties communicationProps, StructureDescriptor structure, AccessType access, TextValue initialValue, int readSecurity, int writeSecurity, string description, uint? address, uint nvGroupId, bool buildFieldParameterDescriptors)
        {
            Name = name;
            Communication = communicationProps;
            DataType = structure;
            _access = access;
            InitialValue = initialValue;
            ReadSecurityLevel = readSecurity;
            WriteSecurityLevel = writeSecurity;
            Description = description;
            Address = address;
            _nonVolatileGroupId = nvGroupId;

            if (buildFieldParameterDescriptors)
            {
                BuildFieldParameterDescriptors(new Hashtable());
            }
        }

        public StructureParameterDescriptor(XmlNode itemNode, IDictionary<string, StructureDescriptor> structureDescriptors, Hashtable parameterDescriptors, string namePrefix)
        {
            // The order matters. ParseAttributes sets Name and DataType, which ParseChildElements
            // needs for the security context text and for parsing InitialValue.
            // BuildFieldParameterDescriptors then needs the Communication and InitialValue that
            // the child elements supply.
            ParseAttributes(itemNode, structureDescriptors, namePrefix);
            ParseChildElements(itemNode);
            BuildFieldParameterDescriptors(parameterDescriptors);
        }

        public StructureParameterDescriptor(SerializationInfo info, StreamingContext context)
        {
            _nonVolatileGroupId = uint.MaxValue;
            bool bIsAccessHidden = false;
            bool bIsDataHidden = false;

            Name = (ParameterName)info.GetValue("Name", typeof(ParameterName));
            Communication = (CommunicationProperties)info.GetValue("Communication", typeof(CommunicationProperties));
            Address = (uint?)info.GetValue("Address", typeof(uint?));

            // When TryGet cannot read "_access" as AccessType, the same entry is read as
            // LegacyAccessType and converted, and that conversion can also report the item as
            // hidden.
            if (!info.TryGet("_access", ref _access))
            {
                var legacyAccess = (LegacyAccessType)info.GetValue("_access", typeof(LegacyAccessType));
                _access = AccessTypeFunctions.FixLegacyAccessType(legacyAccess, out bIsAccessHidden);
            }
            info.TryGet("IsHidden", ref bIsDataHidden);
            
            DataType = (StructureDescriptor)info.GetValue("DataType", typeof(StructureDescriptor));
            ReadSecurityLevel = info.GetInt32("ReadSecurityLevel");
            WriteSecurityLevel = info.GetInt32("WriteSecurityLevel");
            InitialValue = (TextValue)info.GetValue("InitialValue", typeof(TextValue));
            Description = info.GetString("Description");
            _nonVolatileGroupId = info.GetUInt32("_nonVolatileGroupId");
            // Field descriptors are restored as stored, not rebuilt from DataType.
            _fieldParameterDescriptors = (ParameterDescriptor[])info.GetValue("_fieldParameterDescriptors", typeof(ParameterDescriptor[]));
            // Hidden if either the legacy access conversion or a stored "IsHidden" entry says so;
            // false when neither applies.
            IsHidden = bIsAccessHidden || bIsDataHidden;
        }

        /// <summary>
        /// Writes the keys that the serialization constructor reads back.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Name", Name);
            info.AddValue("Communication", Communication);
            info.AddValue("Address", Address);
            info.AddValue("_access", _access);
            info.AddValue("IsHidden", IsHidden);
            info.AddValue("DataType", DataType);
            info.AddValue("ReadSecurityLevel", ReadSecurityLevel);
            info.AddValue("WriteSecurityLevel", WriteSecurityLevel);
            info.AddValue("InitialValue", InitialValue);
            info.AddValue("Description", Description);
            info.AddValue("_nonVolatileGroupId", _nonVolatileGroupId);
            info.AddValue("_fieldParameterDescriptors", _fieldParameterDescriptors);
        }

        /// <summary>
        /// Walks DataType.Fields by position and creates a StructureFieldParameterDescriptor per
        /// field with that field's slice of InitialValue. Each one is registered in
        /// parameterDescriptors, and Hashtable.Add throws on a name already present. Example:
        /// fields [Speed, Flags], where Flags uses BitFieldsDescriptor, give a result list of Speed
        /// followed by the Flags bit descriptors, while the Hashtable receives Speed, Flags and
        /// those bit descriptors.
        /// </summary>
        private void BuildFieldParameterDescriptors(Hashtable parameterDescriptors)
        {
            var parameters = new List<ParameterDescriptor>();

            int fieldIndex = 0;
            foreach (var field in DataType.Fields)
            {
                var structureFieldParameterDescriptor = new StructureFieldParameterDescriptor(Communication, _access, IsHidden, DataType.ExtractFieldValue(InitialValue, fieldIndex), field, Name, fieldIndex);
                parameterDescriptors.Add(structureFieldParameterDescriptor.Name, structureFieldParameterDescriptor);

                if (structureFieldParameterDescriptor.DataTypeDescriptor is BitFieldsDescriptor)
                {
                    // A missing or whitespace-only field initial value becomes null; otherwise its
                    // text is re-parsed by the bit-fields descriptor itself.
                    TextValue bitFieldInitialValue = (structureFieldParameterDescriptor.InitialValue == null) ||
                                                     string.IsNullOrWhiteSpace(
                                                         structureFieldParameterDescriptor.InitialValue.ToString()) ? null :
                                                         structureFieldParameterDescriptor.DataTypeDescriptor.CreateValue(
                                                             structureFieldParameterDescriptor.InitialValue.AsString());
                    // CreateParameterDescriptors fills this list. The bit descriptors take this
                    // item's access and hidden flag, but the field's own security levels and
                    // non-volatile group.
                    List<ParameterDescriptor> bitFieldDescriptors = new List<ParameterDescriptor>();

                    ((BitFieldsDescriptor)structureFieldParameterDescriptor.DataTypeDescriptor).CreateParameterDescriptors(
                        structureFieldParameterDescriptor.Name.EscapedName,
                        _access, IsHidden,
                        bitFieldInitialValue,
                        structureFieldParameterDescriptor.ReadSecurityLevel,
                        structureFieldParameterDescriptor.WriteSecurityLevel, structureFieldParameterDescriptor.NonVolatileGroupId,
                        bitFieldDescriptors);

                    foreach (var structureBitFieldParameterDescriptor in bitFieldDescriptors)
                    {
                        parameterDescriptors.Add(structureBitFieldParameterDescriptor.Name, structureBitFieldParameterDescriptor);
                        parameters.Add(structureBitFieldParameterDescriptor);
                    }
                }
                else
                {
                    parameters.Add(structureFieldParameterDescriptor);
                }
                
                // Counts every physical field, bit-fields ones included, so the index stays
                // aligned with ExtractFieldValue positions.
                fieldIndex++;
            }

            _fieldParameterDescriptors = parameters.ToArray();
        }

        /// <summary>
        /// The unique name of this element.
        /// </summary>
        [JsonProperty(PropertyName = "Name")]
        public ParameterName Name { get; private set; }

        /// <summary>
        /// True if data type supports text searches
        /// </summary>
        public bool SupportsTextSearch => DataType.SupportsTextSearch;

        /// <summary>
        /// True if this item is read only.
        /// </summary>
        public bool IsReadOnly => _access == AccessType.ReadOnly;
        
        /// <summary>
        /// True if this the data values for this item are hidden from view.
        /// </summary>
        [JsonProperty(PropertyName = "IsHidden")]
        public bool IsHidden { get; private set; }

        /// <summary>
        /// The fields that make up this structure.
        /// </summary>
        public IList<StructureFieldDescriptor> Fields => DataType.LogicalFields;

        /// <summary>
        /// Pairs each logical field's name and units with the text of the value at the same
        /// position, taken through DataType.ExtractFieldValue, so the result follows the order of
        /// Fields.
        /// </summary>
        public Tuple<string, string, string>[] GetFieldNamesValuesUnits(TextValue value, CultureInfo cultureInfo)
        {
            var results = new List<Tuple<string, string, string>>();
            var fieldIndex = 0;

            foreach (var sField in Fields)
            {
                results.Add(new Tuple<string, string, string>(sField.Name,
                                                              DataType.ExtractFieldValue(value, fieldIndex).ToString(),
                                                              sField.Units));
                fieldIndex++;
            }

            return results.ToArray();
        }
        
        /// <summary>
        /// The communication properties defined for this element.
        /// </summary>
        [JsonProperty(PropertyName = "Communication")]
        public CommunicationProperties Communication { get; private set; }

        /// <summary>
        /// CommandLibrary.Structure definition describing the format of this item.
        /// </summary>
        [JsonProperty(PropertyName = "DataType")]
        public StructureDescriptor DataType { get; private set; }

        /// <summary>
        /// Security level required for reading
        /// </summary>
        [JsonProperty(PropertyName = "ReadSecurityLevel")]
        public int ReadSecurityLevel { get; private set; }

        /// <summary>
        /// Security level required for writing
        /// </summary>
        [JsonProperty(PropertyName = "WriteSecurityLevel")]
        public int WriteSecurityLevel { get; private set; }

        /// <summary>
        /// Initial value
        /// </summary>
        [JsonProperty(PropertyName = "InitialValue")]
        public TextValue InitialValue { get; private set; }

        /// <summary>
        /// Description
        /// </summary>
        [JsonProperty(PropertyName = "Description")]
        public string Description { get; private set; }
        
        /// <summary>
        /// NonVolatileGroupId
        /// </summary>
        public uint NonVolatileGroupId => _nonVolatileGroupId;

        /// <summary>
        /// Address
        /// </summary>
        [JsonProperty(PropertyName = "Address")]
        public uint? Address { get; private set; }

        /// <summary>
        /// True if current values of settings with specified initial values can also
        /// have these values supplied.
        /// </summary>
        public bool AllowSettingsCreationFromDefaultValues { get => IsSetting && InitialValue != null; }

        /// <summary>
        /// True if this is a setting - i.e. it has ReadWrite access
        /// </summary>
        public bool IsSetting { get => _access == AccessType.ReadWrite; }

        /// <summary>
        /// Compares name, communication, address, access, structure type, security levels, initial
        /// value, description and group; IsHidden and the field descriptors take no part. A null
        /// argument gives false.
        /// </summary>
        public bool Equals(StructureParameterDescriptor other)
        {
            return other != null &&
                   Equals(Name, other.Name) &&
                   Equals(Communication, other.Communication) &&
                   Equals(Address, other.Address) &&
                   Equals(_access, other._access) &&
                   Equals(DataType, other.DataType) &&
                   ReadSecurityLevel == other.ReadSecurityLevel &&
                   WriteSecurityLevel == other.WriteSecurityLevel &&
                   Equals(InitialValue, other.InitialValue) &&
                   string.Equals(Description, other.Description) &&
                   _nonVolatileGroupId == other._nonVolatileGroupId;
        }

        /// <summary>
        /// Gathers all difference kinds instead of stopping at the first one, checking only access,
        /// security levels and the field descriptor layout. otherDescriptor must be non-null, and
        /// both FieldParameterDescriptors arrays must be set.
        /// </summary>
        public void Compare(StructureParameterDescriptor otherDescriptor,
            ISidDifferencesCallback sidDifferencesCallback)
        {
            var differences = new List<ParameterDifferenceType>();
            var structFieldDifferenceCallback = new SidDifferenceCallback();

            if (_access != otherDescriptor._access)
            {
                differences.Add(ParameterDifferenceType.AccessType);
            }

            if (!Equals(ReadSecurityLevel, otherDescriptor.ReadSecurityLevel)
                || !Equals(WriteSecurityLevel, otherDescriptor.WriteSecurityLevel))
            {
                differences.Add(ParameterDifferenceType.Security);
            }

            // A different count of flattened field descriptors is recorded as a DataType change,
            // and no fields are compared.
            if (otherDescriptor.FieldParameterDescriptors.Length != FieldParameterDescriptors.Length)
            {
                differences.Add(ParameterDifferenceType.DataType);
            }
            else
            {
                // Item count in both are the same
                var otherFieldIndex = 0;

                foreach (var fieldDescriptor in FieldParameterDescriptors)
                {
                    var otherFieldDescriptor = otherDescriptor.FieldParameterDescriptors[otherFieldIndex];

                    // Fields are matched by position. The first name mismatch adds DataType and
                    // stops the walk, but differences already found in earlier fields are kept.
                    // Example: [A, B, C] against [A, X, C] compares A, records DataType at B and
                    // never looks at C.
                    if (Equals(fieldDescriptor.Name, otherFieldDescriptor.Name))
                    {
                        fieldDescriptor.Compare(otherFieldDescriptor, structFieldDifferenceCallback);
                    }
                    else
                    {
                        differences.Add(ParameterDifferenceType.DataType);
                        break;
                    }

                    otherFieldIndex++;
                }
            }

            // Field-level differences join the item's own list, and Distinct drops repeats, so
            // several fields changing security still report Security once. The callback is called
            // only when something differed.
            differences.AddRange(structFieldDifferenceCallback.Differences);

            if (differences.Count > 0)
            {
                sidDifferencesCallback.ParameterChanged(this, otherDescriptor, differences.Distinct());
            }
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as StructureParameterDescriptor);
        }

        /// <summary>
        /// Uses only Name, which Equals also requires to match, so equal descriptors hash alike; a
        /// null Name hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            return Name?.GetHashCode() ?? 0;
        }

        public ParameterDescriptor[] FieldParameterDescriptors => _fieldParameterDescriptors;

        /// <summary>
        /// Starts from InitialValue, or from an all-zero value, and overwrites each physical field
        /// in turn. Keys are matched to fields by name suffix: field Speed matches a key named
        /// Motor.Speed but not Motor.MaxSpeed, because the test is for ".Speed".
        /// </summary>
        public TextValue CreateValue(IDictionary<ParameterDescriptor, TextValue> fieldValues)
        {
            TextValue value = CreateEmptyValue();
            foreach (var fieldDescriptor in DataType.Fields)
            {
                // Need to make sure type of field descriptor is bitfieldsdescriptoro, just in case it includes the fieldDescriptor.Name as a substring
                if (fieldDescriptor.DataTypeDescriptor is BitFieldsDescriptor)
                {
                    var bitFieldsDescriptor = (BitFieldsDescriptor)fieldDescriptor.DataTypeDescriptor;

                    var fieldValuesForBitField = new Dictionary<ParameterDescriptor, TextValue>();

                    foreach (var fieldValue in fieldValues)
                    {
                        // Only bit-field keys whose base parameter name ends in "." plus the field
                        // name are passed on. The bit-fields descriptor also receives this field's
                        // element of InitialValue as the fallback, or null when there is no
                        // initial value.
                        if (fieldValue.Key.IsBitField &&
                            fieldValue.Key.BitFieldBaseParameterName.ToString().EndsWith("." + fieldDescriptor.Name))
                        {
                            fieldValuesForBitField.Add(fieldValue.Key, fieldValue.Value);
                        }
                    }

                    var newValue = bitFieldsDescriptor.CreateValue(fieldValuesForBitField,
                                                                   InitialValue == null
                                                                       ? null
                                                                       : InitialValue[
                                                                           DataType.Fields.IndexOf(fieldDescriptor)]);
                    value = DataType.InsertFieldValue(value, newValue, DataType.Fields.IndexOf(fieldDescriptor));
                }
                else
                {
                    // The first key whose name ends with the suffix is used. With no such key the
                    // field falls back to its element of InitialValue, and if there is no initial
                    // value the call fails with ArgumentException.
                    var foundFieldDescriptor =
                        fieldValues.Keys.FirstOrDefault(fv => fv.Name.ToString().EndsWith("." + fieldDescriptor.Name));

                    if (foundFieldDescriptor == null && InitialValue == null)
                    {
                        throw new ArgumentException("Invalid value");
                    }

                    var fieldIndex = DataType.Fields.IndexOf(fieldDescriptor);
                    var fieldValue = foundFieldDescriptor == null ? InitialValue[fieldIndex] : fieldValues[foundFieldDescriptor];
                    value = DataType.InsertFieldValue(value,
                                                      fieldValue,
                                                      fieldIndex);
                }
            }

            // The assembled value is rejected unless the structure type can parse it as a whole.
            if (!DataType.CanParse(value)) throw new ArgumentException("Invalid value");
            return value;
        }

        /// <summary>
        /// Returns InitialValue itself when set; otherwise one "0" per physical field, so three
        /// fields give a TextValue of ["0", "0", "0"].
        /// </summary>
        private TextValue CreateEmptyValue()
        {
            if (InitialValue != null) return InitialValue;

            var values = new List<TextValue>();

            for (int i = 0; i < DataType.Fields.Count; i++)
            {
                values.Add(new TextValue("0"));
            }

            return new TextValue(values.ToArray());
        }

        #region Converting to XML

        /// <summary>
        /// The element belongs to a new XmlDocument, so a caller inserting it into another document
        /// must import it first. Only the last name segment is written, which drops any prefix
        /// added at parse time.
        /// </summary>
        internal XmlNode AsXml()
        {
            var document = new XmlDocument();
            var item = document.CreateElement(@"StructureItem");
            item.SetAttribute(@"Name", Name.LastSubName);
            item.SetAttribute(@"Structure", DataType.Name.EscapedName);

            // Access is written only when not ReadOnly. Security elements appear only for levels
            // above zero. InitialValue, Description and NonVolatileGroupId appear only when set,
            // the last one only when it is not uint.MaxValue.
            if (_access != AccessType.ReadOnly)
            {
                item.SetAttribute(@"Access", _access.ToString());
            }

            Communication.InsertIntoSid(document, item);
            if (ReadSecurityLevel > 0)
            {
                var itemSecurity = document.CreateElement(@"Security");
                itemSecurity.SetAttribute(@"Operation", "Read");
                itemSecurity.SetAttribute(@"Level", XmlConvert.ToString(ReadSecurityLevel));
                item.AppendChild(itemSecurity);
            }

            if (WriteSecurityLevel > 0)
            {
                var itemSecurity = document.CreateElement(@"Security");
                itemSecurity.SetAttribute(@"Operation", "Write");
                itemSecurity.SetAttribute(@"Level", XmlConvert.ToString(WriteSecurityLevel));
                item.AppendChild(itemSecurity);
            }

            if (InitialValue != null)
            {
                var initialValue = document.CreateElement(@"InitialValue");
                initialValue.InnerText = InitialValue.AsString();
                item.AppendChild(initialValue);
            }

            if (!string.IsNullOrEmpty(Description))
            {
                var description = document.CreateElement(@"Description");
                description.InnerText = Description;
                item.AppendChild(description);
            }

            if (_nonVolatileGroupId != uint.MaxValue)
            {
                var nonVolatileGroupId = document.CreateElement(@"NonVolatileGroupId");
                nonVolatileGroupId.InnerText = XmlConvert.ToString(_nonVolatileGroupId);
                item.AppendChild(nonVolatileGroupId);
            }

            return item;
        }
        #endregion

        #region Parsing from SID file

        /// <summary>
        /// Attributes may come in any order. Name is namePrefix plus the attribute value with each
        /// "." doubled: prefix "Pump." and Name "a.b" give "Pump.a..b". An unknown Structure name,
        /// a Hidden value XmlConvert cannot read, or a missing Name or Structure raises
        /// FormatException, which Parse turns into a skipped item. Unknown attributes are only
        /// traced.
        /// </summary>
        private void ParseAttributes(XmlNode structureNode, IDictionary<string, StructureDescriptor> structureDescriptors, string namePrefix)
        {
            foreach (XmlNode attr in structureNode.Attributes)
            {
                if (attr.Name.Equals("Name"))
                {
                    Name = new ParameterName(namePrefix + attr.Value.Replace(".", ".."));
                }
                else if (attr.Name.Equals("Structure"))
                {
                    if (structureDescriptors.ContainsKey(attr.Value) == false)
                    {
                        throw new FormatException(string.Format("Referenced Structure ({0}) in StructureItem ({1}) does not exist in SID file.", attr.Value, Name));
                    }

                    DataType = structureDescriptors[attr.Value];
                }
                else if (attr.Name.Equals(@"Access"))
                {
                    _access = AccessTypeFunctions.Parse(attr, string.Format("StructureItem ({0})", Name), out bool accessHidden);
                    // An explicit Hidden attribute wins over the hidden flag implied by Access
                    // whatever their order, because this branch sets IsHidden only when no Hidden
                    // attribute exists.
                    if (structureNode.Attributes.Cast<XmlNode>().Any(otherAttr => otherAttr.Name.Equals(@"Hidden")) == false)
                    {
                        IsHidden = accessHidden; // If Hidden attribute is set, we will set after else if list processed.
                    }
                }
                else if (attr.Name.Equals(@"Hidden"))
                {
                    IsHidden = XmlConvert.ToBoolean(attr.Value);
                }
                else
                {
                    Trace.WriteLine($"Unexpected attribute ({attr.Name}) in StructureItem ({Name}) in SID file.", "SID Parser");
                }
            }

            if (Name == null || DataType == null)
            {
                Trace.WriteLine("Missing Name or Structure attribute in StructureItem definition in SID file.", "SID Parser");
                throw new FormatException("Missing Name or Structure attribute in StructureItem definition in SID file.");
            }

        }

        /// <summary>
        /// Child elements may come in any order. Several Security elements all feed one
        /// SecurityParser, and its read and write levels are copied after the loop. InitialValue
        /// relies on the DataType that ParseAttributes already set. A missing
        /// CommunicationProperties element raises FormatException, while unknown elements are only
        /// traced.
        /// </summary>
        private void ParseChildElements(XmlNode structureNode)
        {
            var securityParser = new SecurityParser(string.Format("StructureItem ({0})", Name));

            foreach (XmlNode node in structureNode.ChildNodes)
            {
                if (node.Name.Equals("CommunicationProperties"))
                {
                    Communication = CommunicationProperties.Parse(node);
                }
                else if (node.Name.Equals("Security"))
                {
                    securityParser.Parse(node);
                }
                else if (node.Name.Equals(@"InitialValue"))
                {
                    InitialValue = DataType.Parse(node.InnerText);
                }
                else if (node.Name.Equals(@"Description"))
                {
                    Description = node.InnerText;
                }
                else if (node.Name.Equals(@"NonVolatileGroupId"))
                {
                    _nonVolatileGroupId = XmlConvert.ToUInt32(node.InnerText);
                }
                else
                {
                    Trace.WriteLine($"Unsupported element ({node.Name}) in StructureItem ({Name}) in SID file.", "SID Parser");
                }
            }

            if (Communication == null)
            {
                throw new FormatException(@"Missing CommunicationProperties element in StructureItem (" + Name + @") in SID file.");
            }

            ReadSecurityLevel = securityParser.ReadLevel;
            WriteSecurityLevel = securityParser.WriteLevel;
        }

        #endregion
    }
}
