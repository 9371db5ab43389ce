/*
 * Describes an event-status parameter read from a SID XML element: a table whose columns are
 * attribute descriptors and whose rows are event descriptors carrying constant values, plus the
 * commands that can act on those events. The public XML constructor runs ParseAttributes, then
 * ParseSubElements, then InsertPredefinedAttributes, which adds an ID column and, when events
 * carry more constants than declared constant columns, an Event column, and then checks every
 * event's constant count. Instances also round-trip through binary serialization, where the
 * deserialization constructor accepts several older field layouts and FinishDeserializing
 * completes what it leaves out, and through Json.NET, which writes only fields marked with
 * JsonProperty. Lookups map an attribute name to its position among constant or variable columns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Runtime.Serialization;
using System.Diagnostics;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    [Serializable()]
    [Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
    public sealed class EventStatusDescriptor : IParameterDescriptor, ISerializable
    {
        /// <summary>
        /// One column of the event table: a name, a data type, an optional description and a flag
        /// saying whether its value is a per-event constant taken from EventDescriptor.Constants or
        /// a variable value. Constant columns are matched to event constants by their order among
        /// constant columns only.
        /// </summary>
        [Serializable()]
        [Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
        public class AttributeDescriptor : ISerializable, IEventAttributeDescriptor
        {
            [Newtonsoft.Json.JsonProperty(PropertyName = "Name")]
            private string _name;
            [Newtonsoft.Json.JsonProperty(PropertyName = "DataTypeDescriptor")]
            private IDataTypeDescriptor _dataTypeDescriptor;
            [Newtonsoft.Json.JsonProperty(PropertyName = "Description")]
            private string _description;
            [Newtonsoft.Json.JsonProperty(PropertyName = "IsConstant")]
            private bool _isConstant;

            [Newtonsoft.Json.JsonConstructor]
            public AttributeDescriptor() { }

            public string Name
            {
                get { return _name; }
                set { _name = value; }
            }
            public string Description
            {
                get { return _description; }
                set { _description = value; }
            }
            public IDataTypeDescriptor DataTypeDescriptor
            {
                get { return _dataTypeDescriptor; }
                set { _dataTypeDescriptor = value; }
            }
            public bool IsConstant
            {
                get { return _isConstant; }
                set { _isConstant = value; }
            }
            /// <summary>
            /// Binary deserialization constructor. A Name stored as a string is read directly; when
            /// it cannot be cast to string, it is read as a ParameterName and its EscapedName is
            /// kept. _isConstant may be absent and then stays false.
            /// </summary>
            protected AttributeDescriptor(SerializationInfo info, StreamingContext context)
            {
                try
                {
                    _name = (string)info.GetValue("Name", typeof(string));
                }
                catch (InvalidCastException)
                {
                    var parameterName = (ParameterName)info.GetValue("Name", typeof(ParameterName));
                    _name = parameterName.EscapedName;
                }
                if (info.Exists("_isConstant"))
                {
                    _isConstant = info.GetBoolean("_isConstant");
                }
                // Read as object so whichever concrete descriptor type was stored comes back, then
                // cast to the interface.
                _dataTypeDescriptor = (IDataTypeDescriptor)info.GetValue("DataTypeDescriptor", typeof(object));
                _description = info.GetString("Description");
            }
            /// <summary>
            /// Writes the keys the constructor above reads; Name is always written here as a plain
            /// string.
            /// </summary>
            public void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                info.AddValue("Name", _name);
                info.AddValue("DataTypeDescriptor", _dataTypeDescriptor);
                info.AddValue("Description", _description);
                info.AddValue("_isConstant", _isConstant);
            }
            /// <summary>
            /// Two attributes are equal when name, data type, description and constant flag all
            /// match.
            /// </summary>
            public override bool Equals(object obj)
            {
                var attribute = obj as AttributeDescriptor;
                if (attribute == null) return false;
                return (string.Equals(_name, attribute._name) &&
                        _dataTypeDescriptor.Equals(attribute._dataTypeDescriptor) &&
                        string.Equals(_description, attribute._description) &&
                        _isConstant == attribute._isConstant);
            }

            public override int GetHashCode() { return base.GetHashCode(); }
        }

        /// <summary>
        /// A command that can be invoked on events, identified by a byte invoke value and a name;
        /// its SelectorType decides in Execute whether the command targets each event, all events
        /// through a selector of zero, or no event selector at all.
        /// </summary>
        [Serializable()]
        [Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
        public class CommandDescriptor
        {
            /// <summary>
            /// Legacy sends one command with the all-events selector, AlwaysUse sends one per event
            /// id, NeverUse only calls the begin callback.
            /// </summary>
            public enum SelectorType { Legacy, AlwaysUse, NeverUse }

            [Newtonsoft.Json.JsonProperty(PropertyName = "InvokeValue")]
            private readonly byte _invokeValue;
            [Newtonsoft.Json.JsonProperty(PropertyName = "Name")]
            private readonly string _name;
            [Newtonsoft.Json.JsonProperty(PropertyName = "IsLegacy")]
            private readonly bool _isLegacy;
            [Newtonsoft.Json.JsonProperty(PropertyName = "SelectorType")]
            [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
            private readonly SelectorType _selectorType = SelectorType.AlwaysUse;

            public CommandDescriptor(byte invokeValue, string name, SelectorType selectorType)
            {
                _invokeValue = invokeValue;
                _name = name;
                _selectorType = selectorType;
            }

            /// <summary>
            /// In this file only the synthesized Reset and Reset All commands pass isLegacy true;
            /// it switches DataTypeDescriptor to a boolean descriptor.
            /// </summary>
            public CommandDescriptor(byte invokeValue, string name, SelectorType selectorType, bool isLegacy)
                : this(invokeValue, name, selectorType)
            {
                _isLegacy = isLegacy;
            }

            [Newtonsoft.Json.JsonConstructor]
            public CommandDescriptor() { }

            /// <summary>
            /// Builds a command from a Command element. Name and InvokeValue are required, Selector
            /// is optional, and any other attribute throws FormatException. A Selector of NotUsed
            /// gives NeverUse and any other Selector value gives Legacy; without Selector the field
            /// default AlwaysUse stays.
            /// </summary>
            public CommandDescriptor(XmlNode commandElement)
            {
                foreach (XmlNode attribute in commandElement.Attributes)
                {
                    if (attribute.Name.Equals("Name"))
                    {
                        _name = attribute.Value;
                    }
                    else if (attribute.Name.Equals("InvokeValue"))
                    {
                        _invokeValue = XmlConvert.ToByte(attribute.Value);
                    }
                    else if (attribute.Name.Equals("Selector"))
                    {
                        _selectorType = attribute.Value.Equals("NotUsed") ? SelectorType.NeverUse : SelectorType.Legacy;
                    }
                    else
                    {
                        throw new FormatException(string.Format("Unexpected attribute ({0})", attribute.Name));
                    }
                }
                // An invoke value of zero counts as missing, so accepted values run from 1 to 127;
                // e.g. 0 and 200 both throw, 5 is kept. A value above 255 already fails in
                // XmlConvert.ToByte.
                if (string.IsNullOrWhiteSpace(_name) || _invokeValue == 0)
                {
                    throw new FormatException("Missing attribute in Command");
                }
                if (_invokeValue > 127)
                {
                    throw new FormatException("Invoke value is too large");
                }
            }

            public string Name
            {
                get { return _name; }
            }

            /// <summary>
            /// Decimal text of the byte, e.g. 5 becomes the text 5; a new TextValue is made on each
            /// read.
            /// </summary>
            public TextValue InvokeValue
            {
                get { return new TextValue(_invokeValue.ToString()); }
            }

            /// <summary>
            /// Legacy commands report a boolean descriptor and all others an integer descriptor; a
            /// new descriptor object is created on each read.
            /// </summary>
            public IDataTypeDescriptor DataTypeDescriptor
            {
                get
                {
                    if (_isLegacy)
                    {
                        return new BooleanDescriptor(8);
                    }
                    return new IntegerDescriptor(8, false);
                }
            }
            /// <summary>
            /// True for Legacy and NeverUse, the two modes in which Execute does not loop over
            /// event ids.
            /// </summary>
            public bool IsCommandAll { get { return _selectorType != SelectorType.AlwaysUse; } }

            /// <summary>
            /// Dispatches by selector type. Legacy calls command once with LegacyCommandAllSelector
            /// (0); NeverUse calls beginCommand once and ignores eventIds; AlwaysUse calls command
            /// once per id in array order, e.g. ids {3, 7} give command(this, 3) then command(this,
            /// 7), and an empty array gives no call.
            /// </summary>
            public void Execute(Action<CommandDescriptor,int> command, Action<CommandDescriptor> beginCommand, int[] eventIds)
            {
                if (_selectorType == SelectorType.Legacy)
                {
                    command(this, LegacyCommandAllSelector);
                }
                else if (_selectorType == SelectorType.NeverUse)
                {
                    beginCommand(this);
                }
                else
                {
                    foreach (var eventId in eventIds)
                    {
                        command(this, eventId);
                    }
                }
            }

            /// <summary>
            /// Invoke value and selector used by the synthesized Reset and Reset All commands.
            /// </summary>
            internal const byte LegacyInvokeValue = 1;
            internal const int LegacyCommandAllSelector = 0;

            /// <summary>
            /// Equality compares name, invoke value and selector type; _isLegacy plays no part.
            /// </summary>
            public override bool Equals(object obj)
            {
                var command = obj as CommandDescriptor;
                if (command == null) return false;
                return (string.Equals(_name, command._name) &&
                        _invokeValue == command._invokeValue &&
                        _selectorType == command._selectorType);
            }

            public override int GetHashCode() { return base.GetHashCode(); }
        }

        /// <summary>
        /// One row of the event table: a numeric identifier, an optional description and the
        /// ordered constant values that fill the table's constant columns. When the source carries
        /// a Name, that name becomes the first constant.
        /// </summary>
        [Serializable()]
        [Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
        public class EventDescriptor : ISerializable
        {
            [Newtonsoft.Json.JsonProperty(PropertyName = "Identifier")]
            private int _identifier;
            [Newtonsoft.Json.JsonProperty(PropertyName = "Description")]
            private readonly string _description;

            /// <summary>
            /// Held only for insertion into _constants; it is neither binary- nor JSON-serialized.
            /// </summary>
            [NonSerialized]
            internal string LegacyName;

            [Newtonsoft.Json.JsonProperty(PropertyName = "Constants")]
            private readonly List<string> _constants = new List<string>();

            /// <summary>
            /// The constants array is copied into the list and no legacy name is inserted by this
            /// constructor.
            /// </summary>
            internal EventDescriptor(int identifier, string[] constants, string description)
            {
                _identifier = identifier;
                _description = description;
                _constants.AddRange(constants);
            }

            [Newtonsoft.Json.JsonConstructor]
            public EventDescriptor() { }

            /// <summary>
            /// Parses an Event element. Identifier is required and Name is optional; other
            /// attributes, and any child other than Constants, Constant and Description, throw
            /// FormatException. Constants and Constant children append in document order, so both
            /// kinds may be mixed.
            /// </summary>
            public EventDescriptor(XmlNode eventElement)
            {
                XmlNode identifierAttribute = null;
                string legacyName = null;
                foreach (XmlNode attribute in eventElement.Attributes)
                {
                    if (attribute.Name.Equals("Identifier"))
                    {
                        identifierAttribute = attribute;
                    }
                    else if (attribute.Name.Equals("Name"))
                    {
                        legacyName = attribute.Value;
                    }
                    else
                    {
                        throw new FormatException(string.Format("Unexpected attribute ({0})", attribute.Name));
                    }
                }
                if (null == identifierAttribute) { throw new FormatException("missing event identifier"); }
                _identifier = XmlConvert.ToInt32(identifierAttribute.Value);

                foreach (XmlNode node in eventElement.ChildNodes)
                {
                    if (node.Name.Equals("Constants"))
                    {
                        // Splits on single spaces: A B gives two constants, while two spaces in a
                        // row give an empty constant between them.
                        _constants.AddRange(node.InnerText.Split(' '));
                    }
                    else if (node.Name.Equals("Constant"))
                    {
                        _constants.Add(node.InnerText);
                    }
                    else if (node.Name.Equals("Description"))
                    {
                        _description = node.InnerText;
                    }
                    else
                    {
                        throw new FormatException(string.Format("Unsupported Element ({0}) in Event ({1})", node.Name, _identifier));
                    }
                }
                // Insertion runs after all children are read so the name lands in front of every
                // parsed constant, e.g. Name Overheat with Constants C1 gives Overheat, C1.
                LegacyName = legacyName;
                InsertLegacyNameConstant();
            }

            /// <summary>
            /// Each field is found by scanning entries for either of two key spellings, so data
            /// written under either name loads. The legacy name is read but not inserted here;
            /// FinishDeserializing does that.
            /// </summary>
            protected EventDescriptor(SerializationInfo info, StreamingContext context)
            {
                _identifier = DeserializedIdentifier(info);
                _constants = DeserializedConstants(info);
                _description = DeserializedDescription(info);
                LegacyName = DeserializedLegacyEventName(info);
            }

            /// <summary>
            /// Throws SerializationException when neither key is present; the stored value is
            /// unboxed directly as an int.
            /// </summary>
            private static int DeserializedIdentifier(SerializationInfo info)
            {
                foreach (var entry in info)
                {
                    if (entry.Name.Equals("_identifier") || entry.Name.Equals("Identifier"))
                    {
                        return (int)entry.Value;
                    }
                }
                throw new SerializationException("missing event identifier");
            }

            /// <summary>
            /// Constants are stored as a string[] and copied into a new list owned by this
            /// instance; neither key present throws.
            /// </summary>
            private static List<string> DeserializedConstants(SerializationInfo info)
            {
                foreach (var entry in info)
                {
                    if (entry.Name.Equals("_constants") || entry.Name.Equals("Constants"))
                    {
                        return new List<string>((string[])entry.Value);
                    }
                }
                throw new SerializationException("missing event constants");
            }

            /// <summary>
            /// An absent description yields an empty string rather than null.
            /// </summary>
            private static string DeserializedDescription(SerializationInfo info)
            {
                foreach (var entry in info)
                {
                    if (entry.Name.Equals("_description") || entry.Name.Equals("Description"))
                    {
                        return (string)entry.Value;
                    }
                }
                return string.Empty;
            }

            /// <summary>
            /// GetObjectData here writes no Name entry, so one is found only in data written
            /// otherwise. A null value gives an empty name, which is still inserted as a constant;
            /// a ParameterName gives its escaped form; no entry gives null, for which
            /// InsertLegacyNameConstant does nothing.
            /// </summary>
            private static string DeserializedLegacyEventName(SerializationInfo info)
            {
                foreach (var entry in info)
                {
                    if (entry.Name.Equals("Name"))
                    {
                        if (entry.Value == null) return string.Empty;
                        if (entry.Value is ParameterName) return ((ParameterName)entry.Value).EscapedName;
                        return (string)entry.Value;
                    }
                }

                return null;
            }

            /// <summary>
            /// Puts the legacy name in front of the constants, matching what the XML constructor
            /// does, once binary deserialization has set LegacyName.
            /// </summary>
            public void FinishDeserializing(StreamingContext context)
            {
                InsertLegacyNameConstant();
            }
            /// <summary>
            /// LegacyName is not written; any name inserted earlier is already the first of the
            /// written constants, and since no Name key is written, reading it back does not insert
            /// it a second time.
            /// </summary>
            public void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                info.AddValue("_identifier", _identifier);
                info.AddValue("_constants", _constants.ToArray());
                info.AddValue("Description", _description);
            }
            public int Identifier { get { return _identifier; }}
            /// <summary>
            /// Returns a copy, so callers cannot change the list; each access allocates a new
            /// array.
            /// </summary>
            public string[] Constants { get { return _constants.ToArray(); } }
            public string Description { get { return _description; } }

            /// <summary>
            /// Rows are equal when identifier, description and the constants in order all match.
            /// </summary>
            public override bool Equals(object obj)
            {
                var eventDescriptor = obj as EventDescriptor;
                if (eventDescriptor == null) return false;
                return (Identifier == eventDescriptor.Identifier &&
                        string.Equals(Description, eventDescriptor.Description) &&
                        ArrayEquals(Constants, eventDescriptor.Constants));
            }

            public override int GetHashCode() { return base.GetHashCode(); }

            /// <summary>
            /// Inserts LegacyName at position 0 unless the first constant already equals it, so
            /// repeated calls, as from the XML constructor and then FinishDeserializing, do not
            /// stack copies; with a null name nothing changes.
            /// </summary>
            private void InsertLegacyNameConstant()
            {
                if (LegacyName == null) return;
                if (_constants.Count == 0 || !_constants[0].Equals(LegacyName))
                {
                    _constants.Insert(0, LegacyName);
                }

            }
        }

        /// <summary>
        /// Default names of the synthesized commands when no CommandName or CommandAllName value is
        /// given.
        /// </summary>
        private const string LegacyCommandName = "Reset";
        private const string LegacyCommandAllName = "Reset All";

        /// <summary>
        /// Parses with an empty name prefix.
        /// </summary>
        public static void Parse(int schemaVersion,
                                 XmlNode eventStatusNode,
                                 IDictionary eventStatusDescriptors,
                                 Hashtable enumerationDescriptors)
        {
            Parse(schemaVersion, eventStatusNode, eventStatusDescriptors, enumerationDescriptors, string.Empty);
        }

        /// <summary>
        /// Adds the parsed descriptor to eventStatusDescriptors keyed by its ParameterName. A
        /// FormatException from parsing is caught and the element is skipped with no entry added,
        /// after the constructor has already traced the message.
        /// </summary>
        public static void Parse(int schemaVersion,
                                 XmlNode eventStatusNode,
                                 IDictionary eventStatusDescriptors,
                                 Hashtable enumerationDescriptors,
                                 string namePrefix)
        {
            try
            {
                var eventStatusDescriptor = new EventStatusDescriptor(schemaVersion, eventStatusNode: eventStatusNode, enumerationDescriptors: enumerationDescriptors, namePrefix: namePrefix);
                eventStatusDescriptors.Add(eventStatusDescriptor.Name, eventStatusDescriptor);
            }
            catch (FormatException) { }
        }

        /// <summary>
        /// Builds a descriptor holding only the given attributes; name, properties, events and
        /// commands stay null and no predefined attributes are added.
        /// </summary>
        public EventStatusDescriptor(List<AttributeDescriptor> attributeDescriptorList)
        {
            _attributes = attributeDescriptorList.ToArray();
        }

        /// <summary>
        /// Order matters: ParseAttributes sets the name used in later trace messages and any
        /// handle-based properties, ParseSubElements may replace those properties and fills
        /// attributes and events, and InsertPredefinedAttributes needs both arrays. Any
        /// FormatException is traced with the name and rethrown.
        /// </summary>
        public EventStatusDescriptor(int schemaVersion, XmlNode eventStatusNode, Hashtable enumerationDescriptors, string namePrefix)
        {
            _schemaVersion = schemaVersion;
            try
            {
                ParseAttributes(eventStatusNode, namePrefix);
                ParseSubElements(eventStatusNode, enumerationDescriptors);
                InsertPredefinedAttributes();
            }
            catch (FormatException e)
            {
                Trace(e.Message);
                throw e;
            }
        }


        [Newtonsoft.Json.JsonConstructor]
        public EventStatusDescriptor() { }

        /// <summary>
        /// Binary deserialization constructor. It reads the current layout, where communication
        /// properties are stored as objects, or older layouts that stored only numeric handles,
        /// each wrapped in a new CommunicationProperties. Without _attributes, only the reset
        /// command and selector handles are read for the command side.
        /// </summary>
        private EventStatusDescriptor(SerializationInfo info, StreamingContext context)
        {
            _name = (ParameterName)info.GetValue("_name", typeof(ParameterName));
            if (info.Exists("_communicationProperties") )
            {
                _communicationProperties = (CommunicationProperties)info.GetValue("_communicationProperties", typeof(CommunicationProperties));
                _stateCommunicationProperties = (CommunicationProperties)info.GetValue("_stateCommunicationProperties", typeof(CommunicationProperties));
            }
            else
            {
                _communicationProperties = new CommunicationProperties(info.GetUInt32("_handle"));
                _stateCommunicationProperties = new CommunicationProperties(info.GetUInt32("_stateHandle"));
            }
            _readSecurityLevel = info.GetInt32("_readSecurityLevel");
            _writeSecurityLevel = info.GetInt32("_writeSecurityLevel");
            _description = info.GetString("_description");
            if (info.Exists("_attributes"))
            {
                // A stored _commandCommunicationProperties means the objects themselves were
                // written; otherwise numeric command and selector handles are read.
                if (info.Exists("_commandCommunicationProperties"))
                {
                    _attributes = (AttributeDescriptor[])info.GetValue("_attributes", typeof(AttributeDescriptor[]));
                    _commandCommunicationProperties = (CommunicationProperties)info.GetValue("_commandCommunicationProperties", typeof(CommunicationProperties));
                    _selectorCommunicationProperties = (CommunicationProperties)info.GetValue("_selectorCommunicationProperties", typeof(CommunicationProperties));
                }
                else
                {
                    _attributes = (AttributeDescriptor[])info.GetValue("_attributes", typeof(AttributeDescriptor[]));
                    _commandCommunicationProperties = new CommunicationProperties(info.GetUInt32("_commandHandle"));
                    _selectorCommunicationProperties = new CommunicationProperties(info.GetUInt32("_selectorHandle"));
                }
            }
            else
            {
                _commandCommunicationProperties = new CommunicationProperties(info.GetUInt32("_resetCommandHandle"));
                _selectorCommunicationProperties = new CommunicationProperties(info.GetUInt32("_resetSelectorHandle"));
            }
            // Without a stored command list, the same Reset and Reset All commands are built as
            // ParseSubElements builds for XML without a Commands element, with names taken from
            // _commandName and _commandAllName when those keys exist.
            if (info.Exists("_commands"))
            {
                _commands = (CommandDescriptor[])info.GetValue("_commands", typeof(CommandDescriptor[]));
            }
            else if (_commandCommunicationProperties != null)
            {
                var commands = new List<CommandDescriptor>();
                // The per-event command exists only with selector properties; the all-events
                // command is always added, so the list has one or two entries.
                if (_selectorCommunicationProperties != null)
                {
                    commands.Add(new CommandDescriptor(CommandDescriptor.LegacyInvokeValue, info.Exists("_commandName") ? info.GetString("_commandName") : LegacyCommandName, CommandDescriptor.SelectorType.AlwaysUse, isLegacy: true));
                }
                commands.Add(new CommandDescriptor(CommandDescriptor.LegacyInvokeValue, info.Exists("_commandAllName") ? info.GetString("_commandAllName") : LegacyCommandAllName, CommandDescriptor.SelectorType.Legacy, isLegacy: true));
                _commands = commands.ToArray();
            }
            // Predefined attributes and legacy names are added afterwards by FinishDeserializing,
            // not here.
            _eventDescriptors = (EventDescriptor[])info.GetValue("_eventDescriptors", typeof(EventDescriptor[]));
        }

        /// <summary>
        /// Completes binary deserialization. Events are finished first so each one's constants
        /// include its legacy name before InsertPredefinedAttributes compares counts against the
        /// constant columns and validates them.
        /// </summary>
        public void FinishDeserializing(StreamingContext context)
        {
            foreach (EventDescriptor eventDescriptor in _eventDescriptors)
            {
                eventDescriptor.FinishDeserializing(context);
            }
            InsertPredefinedAttributes();
        }

        /// <summary>
        /// Writes the current layout, storing communication properties as objects and the command
        /// list, so the deserialization constructor takes its first branches on read-back.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("_name", _name);
            info.AddValue("_communicationProperties", _communicationProperties);
            info.AddValue("_stateCommunicationProperties", _stateCommunicationProperties);
            info.AddValue("_commandCommunicationProperties", _commandCommunicationProperties);
            info.AddValue("_selectorCommunicationProperties", _selectorCommunicationProperties);
            info.AddValue("_readSecurityLevel", _readSecurityLevel);
            info.AddValue("_writeSecurityLevel", _writeSecurityLevel);
            info.AddValue("_description", _description);
            info.AddValue("_attributes", _attributes);
            info.AddValue("_eventDescriptors", _eventDescriptors);
            info.AddValue("_commands", _commands);
        }

        #region IParameterDescriptor Members
        /// <summary>
        /// Members of the parameter interface: a name, communication properties for the value, read
        /// and write security levels and a description; text search and hiding always report false.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "Name")]
        private ParameterName _name;
        public ParameterName Name
        {
            get { return _name; }
            set { _name = value; }
        }
        public bool SupportsTextSearch { get { return false; } }
        /// <summary>
        /// Set from the Handle attribute or a CommunicationProperties element; XML parsing fails
        /// without it.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "CommunicationProperties")]
        private CommunicationProperties _communicationProperties;
        public CommunicationProperties CommunicationProperties
        {
            get { return _communicationProperties; }
            set { _communicationProperties = value; }
        }

        /// <summary>
        /// Required like the main properties; it comes from StateHandle or a
        /// StateCommunicationProperties element.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "StateCommunicationProperties")]
        private CommunicationProperties _stateCommunicationProperties;
        public CommunicationProperties StateCommunicationProperties { get { return _stateCommunicationProperties; } }

        /// <summary>
        /// When set and no Commands element exists, legacy commands are synthesized; a Commands
        /// element must supply it.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "CommandCommunicationProperties")]
        private CommunicationProperties _commandCommunicationProperties;
        public CommunicationProperties CommandCommunicationProperties { get { return _commandCommunicationProperties; } }

        [Newtonsoft.Json.JsonProperty(PropertyName = "SelectorCommunicationProperties")]
        private CommunicationProperties _selectorCommunicationProperties;
        public CommunicationProperties SelectorCommunicationProperties { get { return _selectorCommunicationProperties; } }
        /// <summary>
        /// Selection is supported exactly when selector properties were given, which is also when a
        /// per-event Reset command is synthesized.
        /// </summary>
        public bool IsSelectionSupported { get { return _selectorCommunicationProperties != null; } }

        /// <summary>
        /// Levels come from Security elements, and ParseSecurityElement keeps the write level at
        /// least as high as the read level.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "ReadSecurityLevel")]
        private int _readSecurityLevel;
        public int ReadSecurityLevel { get { return _readSecurityLevel; } }

        [Newtonsoft.Json.JsonProperty(PropertyName = "WriteSecurityLevel")]
        private int _writeSecurityLevel;
        public int WriteSecurityLevel { get { return _writeSecurityLevel; } }

        [Newtonsoft.Json.JsonProperty(PropertyName = "Description")]
        private string _description;
        public string Description { get { return _description; } }

        public bool IsHidden { get { return false; } }

        #endregion

        /// <summary>
        /// After parsing, an inserted ID sits first and an inserted Event second, followed by
        /// declared attributes in document order.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "Attributes")]
        private AttributeDescriptor[] _attributes;
        public AttributeDescriptor[] Attributes { get { return _attributes; } }

        [Newtonsoft.Json.JsonProperty(PropertyName = "EventDescriptors")]
        private EventDescriptor[] _eventDescriptors;
        public EventDescriptor[] Events { get { return _eventDescriptors; } }

        [Newtonsoft.Json.JsonProperty(PropertyName = "Commands")]
        private CommandDescriptor[] _commands;
        public CommandDescriptor[] Commands { get { return _commands; } }

        /// <summary>
        /// Compares every serialized field; arrays are compared element by element in order through
        /// ArrayEquals, and null on both sides counts as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            var eventStatus = obj as EventStatusDescriptor;
            return (eventStatus != null) &&
                   Equals(_name, eventStatus._name) &&
                   Equals(_communicationProperties, eventStatus._communicationProperties) &&
                   Equals(_stateCommunicationProperties, eventStatus._stateCommunicationProperties) &&
                   Equals(_commandCommunicationProperties, eventStatus._commandCommunicationProperties) &&
                   Equals(_selectorCommunicationProperties, eventStatus._selectorCommunicationProperties) &&
                   _readSecurityLevel == eventStatus._readSecurityLevel &&
                   _writeSecurityLevel == eventStatus._writeSecurityLevel &&
                   string.Equals(_description, eventStatus._description) &&
                   ArrayEquals(_commands, eventStatus._commands) &&
                   ArrayEquals(_attributes, eventStatus._attributes) &&
                   ArrayEquals(_eventDescriptors, eventStatus._eventDescriptors);
        }

        /// <summary>
        /// Hash uses the name only, which Equals also compares, so equal descriptors hash alike.
        /// </summary>
        public override int GetHashCode() { return _name.GetHashCode(); }

        /// <summary>
        /// Finds one event's value for a constant attribute. The index counts only constant columns
        /// up to the match, e.g. with columns ID, Event, Code, Value where Event and Code are
        /// constant, Code has index 1 and the event's Constants[1] is returned. Returns null when
        /// no constant column has the name or no event has the identifier.
        /// </summary>
        public TextValue ConstantAttributeValue(int eventIdentifier, IEventAttributeDescriptor attribute)
        {
            var index = 0;
            foreach (var attributeDescriptor in _attributes)
            {
                if (attributeDescriptor.IsConstant)
                {
                    if (attributeDescriptor.Name.Equals(attribute.Name))
                    {
                        return GetConstantValue(eventIdentifier, index);
                    }
                    ++index;
                }
            }
            return null;
        }
        /// <summary>
        /// Linear search by identifier; the first event with that id wins.
        /// </summary>
        private TextValue GetConstantValue(int eventIdentifier, int index)
        {
            foreach (var eventDescriptor in _eventDescriptors)
            {
                if (eventDescriptor.Identifier.Equals(eventIdentifier))
                {
                    return new TextValue(eventDescriptor.Constants[index]);
                }
            }
            return null;
        }

        /// <summary>
        /// Position of an attribute among variable columns only, e.g. with ID, Event, Code, Value
        /// where only ID and Value are variable, ID has index 0 and Value index 1; constant columns
        /// with the same name are skipped, and -1 means no variable column matched.
        /// </summary>
        public int IndexOfVariableAttribute(IEventAttributeDescriptor attribute)
        {
            var index = 0;
            foreach (var attributeDescriptor in _attributes)
            {
                if (!attributeDescriptor.IsConstant)
                {
                    if (attributeDescriptor.Name.Equals(attribute.Name))
                    {
                        return index;
                    }
                    ++index;
                }
            }
            return -1;
        }

        /// <summary>
        /// The result depends on when it is called, since inserting an Event column adds one
        /// constant column.
        /// </summary>
        private int GetConstantAttributeCount()
        {
            var constantAttributeCount = 0;
            foreach (var attribute in _attributes)
            {
                if (attribute.IsConstant) ++constantAttributeCount;
            }
            return constantAttributeCount;
        }

        #region Parser helpers
        /// <summary>
        /// Parse-time state: the schema version for data type parsing and the optional command name
        /// attributes that ParseAttributes stores for ParseSubElements. None of these is
        /// serialized.
        /// </summary>
        private int _schemaVersion;
        private XmlNode _commandNameAttribute;
        private XmlNode _commandAllNameAttribute;

        /// <summary>
        /// Reads the EventStatus element's attributes, only tracing unknown ones. Handle attributes
        /// are optional as a group, but once Handle is given, StateHandle and a command handle
        /// under either its Reset or plain name are required too; the selector handle stays
        /// optional.
        /// </summary>
        private void ParseAttributes(XmlNode eventStatus, string namePrefix)
        {
            XmlNode nameAttribute = null, handleAttribute = null, stateHandleAttribute = null;
            XmlNode commandHandleAttribute = null, selectorHandleAttribute = null;
            foreach (XmlNode attribute in eventStatus.Attributes)
            {
                if (attribute.Name.Equals("Name"))
                {
                    nameAttribute = attribute;
                }
                else if (attribute.Name.Equals("Handle"))
                {
                    handleAttribute = attribute;
                }
                else if (attribute.Name.Equals("StateHandle"))
                {
                    stateHandleAttribute = attribute;
                }
                else if (attribute.Name.Equals("ResetCommandHandle") || attribute.Name.Equals("CommandHandle"))
                {
                    commandHandleAttribute = attribute;
                }
                else if (attribute.Name.Equals("ResetSelectorHandle") || attribute.Name.Equals("SelectorHandle"))
                {
                    selectorHandleAttribute = attribute;
                }
                else if (attribute.Name.Equals("CommandName"))
                {
                    _commandNameAttribute = attribute;
                }
                else if (attribute.Name.Equals("CommandAllName"))
                {
                    _commandAllNameAttribute = attribute;
                }
                else
                {
                    Trace(string.Format("Unexpected attribute ({0})", attribute.Name));
                }
            }
            if (nameAttribute == null) throw new FormatException("Missing attributes");
            var nameString = nameAttribute.Value;
            // Dots in the element name are doubled before the prefix is added, e.g. prefix X and
            // name a.b give Xa..b; the prefix itself is not changed.
            nameString = nameString.Replace(".", "..");
            _name = new ParameterName(namePrefix + nameString);

            if (handleAttribute != null)
            {
                if (stateHandleAttribute == null || commandHandleAttribute == null) throw new FormatException("Missing attributes");
                _communicationProperties = new CommunicationProperties(XmlConvert.ToUInt32(handleAttribute.Value));
                _stateCommunicationProperties = new CommunicationProperties(XmlConvert.ToUInt32(stateHandleAttribute.Value));
                _commandCommunicationProperties = new CommunicationProperties(XmlConvert.ToUInt32(commandHandleAttribute.Value));
                if (selectorHandleAttribute != null)
                {
                    _selectorCommunicationProperties = new CommunicationProperties(XmlConvert.ToUInt32(selectorHandleAttribute.Value));
                }
            }
        }

        /// <summary>
        /// Walks the child elements in document order. Property elements found here replace any set
        /// from handle attributes. After the loop at least one Attribute and one Event are
        /// required, as are main and state communication properties.
        /// </summary>
        private void ParseSubElements(XmlNode eventStatus, Hashtable enumerationDescriptors)
        {
            var eventDescriptorList = new List<EventDescriptor>();
            var attributeDescriptorList = new List<AttributeDescriptor>();

            foreach (XmlNode node in eventStatus.ChildNodes)
            {
                if (node.Name.Equals("Attribute"))
                {
                    ParseAttributeElement(node, attributeDescriptorList, enumerationDescriptors);
                }
                else if (node.Name.Equals("Event"))
                {
                    _attributes = attributeDescriptorList.ToArray();
                    eventDescriptorList.Add(new EventDescriptor(node));
                }
                else if (node.Name.Equals("Security"))
                {
                    ParseSecurityElement(node);
                }
                else if (node.Name.Equals("Description"))
                {
                    _description = node.InnerText;
                }
                else if (node.Name.Equals("CommunicationProperties"))
                {
                    _communicationProperties = CommunicationProperties.Parse(node);
                }
                else if (node.Name.Equals("StateCommunicationProperties"))
                {
                    _stateCommunicationProperties = CommunicationProperties.Parse(node);
                }
                else if (node.Name.Equals("CommandCommunicationProperties"))
                {
                    _commandCommunicationProperties = CommunicationProperties.Parse(node);
                }
                else if (node.Name.Equals("SelectorCommunicationProperties"))
                {
                    _selectorCommunicationProperties = CommunicationProperties.Parse(node);
                }
                else if (node.Name.Equals("Commands"))
                {
                    ParseCommandsElement(node);
                }
                else
                {
                    Trace(string.Format("Unsupported Element ({0})", node.Name));
                }
            }
            if (eventDescriptorList.Count < 1 || attributeDescriptorList.Count < 1)
            {
                throw new FormatException("Missing Event/Attribute elements");
            }
            if (_communicationProperties == null)
            {
                throw new FormatException("Missing CommunicationProperties element");
            }
            if (_stateCommunicationProperties == null)
            {
                throw new FormatException("Missing StateCommunicationProperties elements");
            }
            _attributes = attributeDescriptorList.ToArray();
            _eventDescriptors = eventDescriptorList.ToArray();

            // With command properties but no Commands element, legacy commands are built: a
            // per-event command named by CommandName or Reset when a selector exists, and an
            // all-events command named by CommandAllName or Reset All, both with invoke value 1.
            if (_commandCommunicationProperties != null && _commands == null)
            {
                var commands = new List<CommandDescriptor>();
                if (_selectorCommunicationProperties != null)
                {
                    commands.Add(new CommandDescriptor(CommandDescriptor.LegacyInvokeValue, _commandNameAttribute == null ? LegacyCommandName : _commandNameAttribute.Value, CommandDescriptor.SelectorType.AlwaysUse, isLegacy: true));
                }
                commands.Add(new CommandDescriptor(CommandDescriptor.LegacyInvokeValue, _commandAllNameAttribute == null ? LegacyCommandAllName : _commandAllNameAttribute.Value, CommandDescriptor.SelectorType.Legacy, isLegacy: true));
                _commands = commands.ToArray();
            }
        }

        /// <summary>
        /// Parses a Commands element into _commands; its property children replace command and
        /// selector properties set earlier. Error children are ignored silently and other unknown
        /// ones traced. Command properties and at least one Command are required.
        /// </summary>
        private void ParseCommandsElement(XmlNode commandsNode)
        {
            var commands = new List<CommandDescriptor>();

            foreach (XmlNode node in commandsNode.ChildNodes)
            {
                if (node.Name.Equals("CommunicationProperties"))
                {
                    _commandCommunicationProperties = CommunicationProperties.Parse(node);
                }
                else if (node.Name.Equals("SelectorCommunicationProperties"))
                {
                    _selectorCommunicationProperties = CommunicationProperties.Parse(node);
                }
                else if (node.Name.Equals("Command"))
                {
                    commands.Add(new CommandDescriptor(node));
                }
                else if (!node.Name.Equals("Error"))
                {
                    Trace(string.Format("Unsupported Element ({0})", node.Name));
                }
            }
            if (_commandCommunicationProperties == null)
            {
                throw new FormatException("Missing Commands CommunicationProperties element");
            }
            if (commands.Count == 0)
            {
                throw new FormatException("Missing Command element");
            }
            _commands = commands.ToArray();
        }

        /// <summary>
        /// Parses one Attribute element and appends it. Name and IsConst are required; the first
        /// child node is taken as the data type, and the remaining children may give a Description.
        /// </summary>
        private void ParseAttributeElement(XmlNode attributeElement, IList attributes,
                                           Hashtable enumerationDescriptors)
        {
            XmlNode nameAttribute = null, isConstantAttribute = null;
            foreach (XmlNode attribute in attributeElement.Attributes)
            {
                if (attribute.Name.Equals("Name"))
                {
                    nameAttribute = attribute;
                }
                else if (attribute.Name.Equals("IsConst"))
                {
                    isConstantAttribute = attribute;
                }
                else
                {
                    Trace(string.Format("Unexpected attribute ({0}) in Attribute", attribute.Name));
                }
            }
            if (nameAttribute == null || isConstantAttribute == null)
            {
                throw new FormatException("Missing attributes in Attribute");
            }

            var descriptor = new AttributeDescriptor();
            descriptor.Name = nameAttribute.Value;
            if (attributeElement.ChildNodes.Count < 1)
            {
                throw new FormatException(string.Format("Missing data type element in Attribute ({0})",
                                                        descriptor.Name));
            }
            // A new parser is built per attribute with the schema version and the shared
            // enumeration table; a null result means the first child is not a recognized data
            // type.
            descriptor.DataTypeDescriptor = (new DataTypeParser(_schemaVersion, enumerationDescriptors)).ParseDataType(attributeElement.FirstChild, true);
            if (descriptor.DataTypeDescriptor == null)
            {
                throw new FormatException(string.Format("Invalid data type ({0}) in Attribute ({1})",
                                                        attributeElement.FirstChild.Name, descriptor.Name));
            }

            foreach (XmlNode node in attributeElement.ChildNodes)
            {
                // Skips the data type child already parsed.
                if (!node.Equals(attributeElement.FirstChild))
                {
                    if (node.Name.Equals("Description"))
                    {
                        descriptor.Description = node.InnerText;
                    }
                    else
                    {
                        Trace(string.Format("Unsupported Element ({0}) in Attribute ({1})", node.Name, descriptor.Name));
                    }
                }
            }
            // Lowercased before conversion so values such as True or FALSE are accepted.
            descriptor.IsConstant = XmlConvert.ToBoolean(isConstantAttribute.Value.ToLower());
            attributes.Add(descriptor);
        }

        /// <summary>
        /// Applies one Security element. An absent Level counts as 0 and an absent or unknown
        /// Operation is only traced. Write never drops below read: e.g. Read 3 then Write 1 leaves
        /// write at 3, and Write 2 then Read 5 raises write to 5.
        /// </summary>
        private void ParseSecurityElement(XmlNode securityNode)
        {
            string operation = string.Empty;
            int level = 0;
            foreach (XmlNode attribute in securityNode.Attributes)
            {
                if (attribute.Name.Equals("Operation"))
                {
                    operation = attribute.Value;
                }
                else if (attribute.Name.Equals("Level"))
                {
                    level = XmlConvert.ToInt32(attribute.Value);
                }
                else
                {
                    Trace(string.Format("Unexpected security attribute ({0})", attribute.Name));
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
                Trace(string.Format("Unsupported Security Operation ({0})", operation));
            }
        }

        /// <summary>
        /// Writes to System.Diagnostics.Trace under the SID Parser category, naming the event
        /// status; before the name is parsed that part is empty.
        /// </summary>
        private void Trace(string message)
        {
            System.Diagnostics.Trace.WriteLine(string.Format("{0} in EventStatus ({1}) in SID file.", message, _name),
                                               "SID Parser");
        }
        #endregion

        #region comparison helpers

        /// <summary>
        /// Equal when both are the same reference, including both null; otherwise both must have
        /// the same runtime type and count, with elements equal by object.Equals in order, so a
        /// List and an array holding the same items are not equal.
        /// </summary>
        private static bool ArrayEquals(IList array1, IList array2)
        {
            if (array1 == array2) return true;
            if (array1 == null || array2 == null || array1.GetType() != array2.GetType() || array1.Count != array2.Count)
                return false;
            for (int i = 0; i < array1.Count; ++i)
            {
                if (!Equals(array1[i], array2[i]))
                    return false;
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Adds the predefined columns, then checks rows against columns. An Event column is added
        /// when the first event carries more constants than declared constant columns, as happens
        /// when events had a legacy Name. E.g. declared Code (constant) and Value with event
        /// constants Overheat, C1: 1 &lt; 2, so columns become ID, Event, Code, Value and every
        /// event must then have exactly 2 constants.
        /// </summary>
        private void InsertPredefinedAttributes()
        {
            // Counted before insertion; the ID column is variable so adding it does not change the
            // count.
            var constantCount = GetConstantAttributeCount();

            var attributeList = new List<AttributeDescriptor>(_attributes);
            InsertIdColumn(attributeList);
            if (constantCount < _eventDescriptors[0].Constants.Length)
            {
                InsertEventColumn(attributeList);
            }
            _attributes = attributeList.ToArray();
            ValidateConstantAttributes();
        }

        /// <summary>
        /// Adds a 16-bit ID variable column at position 0 unless a column named ID already exists.
        /// </summary>
        private void InsertIdColumn(List<AttributeDescriptor> attributes)
        {
            const int ID_BIT_LENGTH = 16;

            if (attributes.Find(attribute => attribute.Name.Equals("ID")) == null)
            {
                var idAttribute = new AttributeDescriptor
                {
                    Name = "ID",
                    IsConstant = false,
                    DataTypeDescriptor = new IntegerDescriptor(ID_BIT_LENGTH, true)
                };
                attributes.Insert(0, idAttribute);
            }
        }

        /// <summary>
        /// Adds a constant string Event column at position 1 unless one exists; when ID was
        /// inserted at 0, this places it before every declared constant column, lining it up with
        /// the legacy name at Constants[0].
        /// </summary>
        private void InsertEventColumn(List<AttributeDescriptor> attributes)
        {
            if (attributes.Find(attribute=>attribute.Name.Equals("Event")) == null)
            {
                var eventAttribute = new AttributeDescriptor
                {
                    Name = "Event",
                    IsConstant = true,
                    DataTypeDescriptor = StringDescriptor.CreateWithNullInMaxSize(System.Text.Encoding.Unicode, int.MaxValue)
                };
                attributes.Insert(1, eventAttribute);
            }
        }

        /// <summary>
        /// Every event must have exactly as many constants as there are constant columns after
        /// insertion; the first mismatch is traced and thrown as FormatException.
        /// </summary>
        private void ValidateConstantAttributes()
        {
            int requiredConstantCount = GetConstantAttributeCount();
            foreach (EventDescriptor eventDescriptor in _eventDescriptors)
            {
                if (eventDescriptor.Constants.Length != requiredConstantCount)
                {
                    string errorMessage = string.Format("Incorrect Constants count in Event ({0})", eventDescriptor.Identifier);
                    Trace(errorMessage);
                    throw new FormatException(errorMessage);
                }
            }
        }
    }
}
