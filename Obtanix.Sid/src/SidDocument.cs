/*
 * Loads a SID definition from a stream or file, gzip-compressed or plain, and reads it lazily
 * through one forward-only XmlReader. The header attributes are parsed the first time
 * SidAttributes is needed. The full content is parsed the first time any descriptor accessor calls
 * ParseDescriptors, and that happens at most once. ParseContent sends each top-level element to a
 * dedicated parser that fills shared descriptor tables, then runs validation passes that drop,
 * repair or reject entries. Compare walks two parsed documents and reports parameters removed,
 * added or changed through a callback. Parse failures are traced, the reader is closed, and a
 * FormatException is raised.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace Obtanix.Sid
{
    // ReSharper disable once InheritdocConsiderUsage
    /// <inheritdoc />
    public class SidDocument : ISidDocument, IDisposable
    {
        public const uint DefaultMaximumPercentageChanged = 10;

        /// <summary>
        /// Key under which NonVolatileGroupPrepareFunction looks up the prepare function in the
        /// function table.
        /// </summary>
        public const string NonVolatilePrepareProtocolFunctionName = "PrepareValues";

        /// <summary>
        /// Key for the save function. NonVolatileGroupSaveFunction looks it up,
        /// ValidateNonVolatileProtocol requires it, and ParseNonVolatileProtocol gives it to the
        /// SaveValuesCommand it builds.
        /// </summary>
        public string NonVolatileSaveProtocolFunctionName { get; private set; } = "SaveValues";

        /// <summary>
        ///     Supported SID schema versions
        /// </summary>
        public static readonly IReadOnlyCollection<int> SupportedSidVersions = Array.AsReadOnly( new[] {2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23} );

        /// <summary>
        /// These descriptor tables stay null until ParseContent creates them. The public getters
        /// call ParseDescriptors first, so only private code can see them null. Lookups build a
        /// fresh ParameterName as the key, so they depend on ParameterName comparing by value.
        /// </summary>
        private Hashtable _lookupTableDescriptors;
        private Hashtable _arrayDescriptors;
        private Hashtable _parameterDescriptors;
        private Hashtable _constantDescriptors;
        private Hashtable _enumerationDescriptors;
        private Dictionary<string, StructureDescriptor> _structureDescriptors;
        private Dictionary<ParameterName, StructureParameterDescriptor> _structureParameterDescriptors;
        private Hashtable _groupDescriptors;
        private Hashtable _functionDescriptors;

        /// <summary>
        /// Starts as None and can be changed through the setter before parsing. If the file has no
        /// NonVolatileProtocol element, ValidateNonVolatileProtocol still acts on the value that
        /// was set. For example, setting NonVolatileGroup on a file with no SaveValues function
        /// makes parsing fail.
        /// </summary>
        private NonVolatileProtocolType _nonVolatileProtocol = NonVolatileProtocolType.None;
        private IDictionary _eventStatusDescriptors;
        
        private IDictionary _bitVectorEventDescriptors;
        
        private IDictionary _logicMgrDescriptors;
        /// <summary>
        /// One list shared by three sources: Command entries under Commands, CommandSecurityLevels
        /// elements, and whatever SecurityDescriptor adds, since it receives this same list.
        /// </summary>
        private List<CommandSecurityLevelDescriptor> _commandSecurityLevelDescriptors = new List<CommandSecurityLevelDescriptor>();
        private SidAttributesDescriptor _sidAttributes;
        private SecurityDescriptor _securityDescriptor;
        /// <summary>
        /// Defaults to true. Only an AllowGroupCombinations attribute on SettingsPolicies changes
        /// it.
        /// </summary>
        private bool _allowSettingsGroupCombinations = true;

        private bool _enforceStrictSettingsConversion;

        /// <summary>
        /// Stays Undefined unless SettingsPolicies carries AllowPartial. When it does, true maps to
        /// Unrestricted and false maps to Never.
        /// </summary>
        private PartialSettingsAllowed _allowPartialSettingsCreation = PartialSettingsAllowed.Undefined;

        /// <summary>
        /// Stays empty when the document is built from a stream. The path constructor sets it to
        /// the file's directory, and it is passed on to every SecurityDescriptor.
        /// </summary>
        private string _securityDllDirectory = string.Empty;
        /// <summary>
        /// Created up front so it can be filled by a CommunicationProperties element and handed to
        /// SecurityDescriptor, whichever of the two comes first.
        /// </summary>
        private XcpApplicationProtocolConfiguration _xcpApplicationProtocolConfiguration = new XcpApplicationProtocolConfiguration();

        
        /// <summary>
        /// The settings pre-load function that used to prepare the application for settings load operation
        /// </summary>
        private FunctionDescriptor _preSettingsLoadFunction;

        /// <summary>
        /// The settings post-load function that used to perform any post settings load operations
        /// </summary>
        private FunctionDescriptor _postSettingsLoadFunction;


        /// <summary>
        /// The reader is forward-only. The header must be read before the content, and once
        /// ParseDescriptors finishes, the reader has been closed.
        /// </summary>
        private XmlReader _xmlReader;
        /// <summary>
        /// Set before parsing starts, not after it ends. Getters that ParseContent calls during the
        /// parse therefore return at once instead of starting a second parse. A failed parse is
        /// also never retried, and later calls get the fields as they were left.
        /// </summary>
        private bool _contentHasBeenParsed;

        /// <summary>
        /// Specification version from SidAttributes section
        /// </summary>
        public string Specification => SidAttributes.Specification;

        /// <summary>
        /// Like Specification, these header-backed properties parse only the SidAttributes header,
        /// not the full content.
        /// </summary>
        public ApplicationIdentifier Identifier => SidAttributes.Identifier;

        public uint? IdentifierAddress => SidAttributes.IdentifierAddress;

        public int SchemaVersion => SidAttributes.SchemaVersion;

        public string ApplicationDescription
        {
            get
            {
                // Falls back to the identifier's text when the header gives no description.
                if( SidAttributes.ApplicationDescription != null )
                {
                    return SidAttributes.ApplicationDescription;
                }
                return SidAttributes.Identifier.ToString();
            }
        }
        public int HandleSize => SidAttributes.HandleSize;

        public bool IsMostSignificantByteFirst => SidAttributes.IsMostSignificantByteFirst;
        public bool StrictSpecificationCompatibility => SidAttributes.StrictSpecificationCompatibility;

        public NonVolatileProtocolType NonVolatileProtocol
        {
            get
            {
                // The getter parses the content first, so the value it returns reflects the file
                // and ValidateNonVolatileProtocol.
                ParseDescriptors();
                return _nonVolatileProtocol;
            }
            set
            {
                // The setter does not trigger parsing. If it is used after the content has been
                // parsed, the value simply replaces the parsed one.
                _nonVolatileProtocol = value;
            }
        }

        public XcpApplicationProtocolConfiguration XcpApplicationProtocolConfiguration
        {
            get
            {
                ParseDescriptors();
                return _xcpApplicationProtocolConfiguration;
            }
        }

        /// <summary>
        /// Indicates whether or not settings from different groups can be mixed together
        /// when saving an off-line settings file. The runtime-environment should set
        /// this to false if LockIO support is unavailable
        /// </summary>
        public bool AllowSettingsGroupCombinations
        {
            get
            {
                ParseDescriptors();
                return _allowSettingsGroupCombinations;
            }
        }


        /// <summary>
        /// Indicates whether or not the instrument supports loading partial settings SID groups. Creating partial
        /// settings SID group files or loading a partial file into a SidEdit session will be restricted when
        /// this flag is set to 'Never'.
        /// </summary>
        public PartialSettingsAllowed AllowPartialSettingsCreation
        {
            get
            {
                ParseDescriptors();
                return _allowPartialSettingsCreation;
            }
        }

        public bool EnforceStrictSettingsConversion
        {
            get
            {
                ParseDescriptors();
                // Strict conversion holds when the file asks for it, or when groups exist and
                // partial settings are not Unrestricted. For example, with groups present and no
                // AllowPartial attribute, Undefined differs from Unrestricted, so this returns
                // true.
                return _enforceStrictSettingsConversion || (SupportsGroups && AllowPartialSettingsCreation != PartialSettingsAllowed.Unrestricted);
            }
        }

        /// <summary>
        /// The settings pre-load function that used to prepare the application for settings load operation
        /// </summary>
        public FunctionDescriptor PreSettingsLoadFunction
        {
            // Unlike most accessors, this does not call ParseDescriptors. It stays null until some
            // other accessor has triggered parsing and a PreLoadFunction was found.
            get { return _preSettingsLoadFunction; }
        }

        /// <summary>
        /// The settings post-load function that used to perform any post settings load operations
        /// </summary>
        public FunctionDescriptor PostSettingsLoadFunction
        {
            get { return _postSettingsLoadFunction; }
        }

        /// <summary>
        /// Indicates whether or not the user is allowed to create off-line settings from default values when a value
        /// has not been initialized from the instrument or a settings file.
        /// </summary>
        public bool AllowSettingsCreationFromDefaultValues
        {
            get
            {
                ParseDescriptors();
                // Unrestricted partial settings short-circuit the check. Otherwise every
                // setting-type descriptor must allow creation from defaults.
                return AllowPartialSettingsCreation == PartialSettingsAllowed.Unrestricted || CanCreateAllSettingsFromDefaultValues;
            }
        }

        /// <summary>
        /// Checks each kind of descriptor in turn: parameters that are settings and not derived,
        /// array settings, lookup-table settings, every logic manager, then structure-item
        /// settings. Any kind that fails makes the result false. An empty collection passes,
        /// because All is true on an empty sequence.
        /// </summary>
        private bool CanCreateAllSettingsFromDefaultValues
        {
            get
            {
                // Check if all applicable parameters specify they can create settings from the default values
                if( ParameterDescriptors.Values.Cast<ParameterDescriptor>()
                                        .Where( paramDesc => paramDesc.IsSetting && ! paramDesc.IsDerived )
                                        .All( paramDesc => paramDesc.AllowSettingsCreationFromDefaultValues ) )
                {
                    if( ArrayDescriptors.Values.Cast<ParameterDescriptor>()
                                        .Where( arrayDesc => arrayDesc.IsSetting )
                                        .All( arrayDesc => arrayDesc.AllowSettingsCreationFromDefaultValues ) )
                    {
                        if( LookupTableDescriptors.Values.Cast<LookupTableDescriptor>()
                                                  .Where( arrayDesc => arrayDesc.IsSetting )
                                                  .All( lookupTableDesc => lookupTableDesc.AllowSettingsCreationFromDefaultValues ) )
                        {
                            if( LogicManagerDescriptors.Values.Cast<LogicManagerDescriptor>()
                                                       .All( logicMgrDesc => logicMgrDesc.AllowSettingsCreationFromDefaultValues ) )
                            {
                                return StructureParameterDescriptors.Values.Cast<StructureParameterDescriptor>()
                                                                    .Where( structureDesc => structureDesc.IsSetting )
                                                                    .All( structureDesc => structureDesc.AllowSettingsCreationFromDefaultValues );
                            }
                        }
                    }
                }

                // Reached only when one of the first four kinds has a descriptor that does not
                // allow creation from defaults.
                return false;
            }
        }

        public IDictionary LookupTableDescriptors
        {
            get
            {
                ParseDescriptors();
                return _lookupTableDescriptors;
            }
        }

        public IDictionary ArrayDescriptors
        {
            get
            {
                ParseDescriptors();
                return _arrayDescriptors;
            }
        }


        public IDictionary ParameterDescriptors
        {
            get
            {
                ParseDescriptors();
                return _parameterDescriptors;
            }
        }

        public IDictionary ConstantDescriptors
        {
            get
            {
                ParseDescriptors();
                return _constantDescriptors;
            }
        }

        public IEnumerable<IParameterDescriptor> Settings
        {
            get
            {
                // Builds the sequence in this order: structure items, parameters, arrays, lookup
                // tables, logic managers. Every kind except logic managers is filtered to
                // settings. Union yields only distinct items by the default equality comparer, so
                // a descriptor that compares equal to an earlier one is dropped.
                return ( ( ( ( StructureParameterDescriptors.Values.Where( strucDesc => strucDesc.IsSetting ).Cast<IParameterDescriptor>() ).Union( ( ParameterDescriptors.Values.Cast<ParameterDescriptor>().Where( paramDesc => paramDesc.IsSetting ).Cast<IParameterDescriptor>() ) ) ).Union( ( ArrayDescriptors.Values.Cast<ParameterDescriptor>().Where( arrayDesc => arrayDesc.IsSetting ).Cast<IParameterDescriptor>() ) ) ).Union
                           ( LookupTableDescriptors.Values.Cast<LookupTableDescriptor>().Where( lookupDesc => lookupDesc.IsSetting ).Cast<IParameterDescriptor>() ) ).Union( LogicManagerDescriptors.Values.Cast<IParameterDescriptor>() );
            }
        }

        public SecurityDescriptor SecurityDescriptor
        {
            get
            {
                ParseDescriptors();
                return _securityDescriptor;
            }
        }

        public List<CommandSecurityLevelDescriptor> CommandSecurityLevelDescriptors
        {
            get { ParseDescriptors(); return _commandSecurityLevelDescriptors; }
        }

        public bool SupportsServlinkSecurity
        {
            get
            {
                // The SecurityDescriptor getter parses first. The field stays null when the file
                // has no security protocol element, which makes this false.
                return ( SecurityDescriptor != null ) && SecurityDescriptor.SupportsServlinkSecurity;
            }
        }

        public bool SupportsXcpSecurity
        {
            get
            {
                return ( SecurityDescriptor != null ) && SecurityDescriptor.SupportsXcpSecurity;
            }
        }

        public IDictionary GroupDescriptors
        {
            get
            {
                ParseDescriptors();
                return _groupDescriptors;
            }
        }

        public bool SupportsGroups
        {
            get
            {
                ParseDescriptors();
                // True only when at least one Group element was parsed.
                return (_groupDescriptors != null) && (_groupDescriptors.Count > 0);
            }
        }

        public IDictionary FunctionDescriptors
        {
            get
            {
                ParseDescriptors();
                return _functionDescriptors;
            }
        }

        public IDictionary EventStatusDescriptors
        {
            get
            {
                ParseDescriptors();
                return _eventStatusDescriptors;
            }
        }

        
        public IDictionary BitVectorEventDescriptors
        {
            get
            {
                ParseDescriptors();
                return _bitVectorEventDescriptors;
            }
        }
        public IFunctionDescriptor NonVolatileGroupSaveFunction
        {
            get
            {
                ParseDescriptors();
                // A Hashtable indexer returns null for a missing key, so this yields null when the
                // file defines no function under the save name.
                return (IFunctionDescriptor)_functionDescriptors[new ParameterName( NonVolatileSaveProtocolFunctionName )];
            }
        }

        public FunctionDescriptor NonVolatileGroupPrepareFunction
        {
            get
            {
                ParseDescriptors();
                // The lookup uses the prepare key and the result is cast to FunctionDescriptor. It
                // is null when no such function exists.
                return (FunctionDescriptor)_functionDescriptors[new ParameterName( NonVolatilePrepareProtocolFunctionName )];
            }
        }

        public Dictionary<ParameterName, StructureParameterDescriptor> StructureParameterDescriptors
        {
            get
            {
                ParseDescriptors();
                return _structureParameterDescriptors;
            }
        }

        public uint[] NonVolatileGroupIds
        {
            get
            {
                // Collects distinct group ids in first-seen order, parameters first and then
                // arrays. For example, parameter ids 3, 1, 3 and array ids 1, 5 give [3, 1, 5].
                List<uint> groupIds = new List<uint>();
                foreach( ParameterDescriptor desc in ParameterDescriptors.Values )
                {
                    if( !groupIds.Contains( desc.NonVolatileGroupId ) )
                    {
                        groupIds.Add( desc.NonVolatileGroupId );
                    }
                }

                foreach( ParameterDescriptor desc in ArrayDescriptors.Values )
                {
                    if( ! groupIds.Contains( desc.NonVolatileGroupId ) )
                    {
                        groupIds.Add( desc.NonVolatileGroupId );
                    }
                }

                return groupIds.ToArray();
            }
        }

        public IDictionary LogicManagerDescriptors
        {
            get
            {
                ParseDescriptors();
                return _logicMgrDescriptors;
            }
        }

        /// <summary>
        /// Both commands are set only while parsing, by ParseCommands or ParseNonVolatileProtocol.
        /// Their getters do not trigger parsing.
        /// </summary>
        public FunctionCommandDescriptor LockIOCommand { get; private set; }

        public FunctionCommandDescriptor SaveValuesCommand { get; private set; }

        public SidDocument( Stream inStream )
        {
            // Only opens the reader. Nothing is parsed until a property is read, and the security
            // directory stays empty.
            InitializeXMLReader( inStream );
        }

        public SidDocument( string sidFilePath )
        {
            // The SID file's directory is kept so that security descriptors can look for their
            // files next to it.
            _securityDllDirectory = Path.GetDirectoryName( sidFilePath );

            Stream fileStream = null;
            try
            {
                fileStream = new FileStream( sidFilePath, FileMode.Open, FileAccess.Read );
                InitializeXMLReader( fileStream );
            }
            catch( Exception exception )
            {
                // If reader setup fails, the file stream is closed here, because no reader took
                // ownership of it.
                if( fileStream != null )
                {
                    fileStream.Close();
                }
                throw exception;
            }
        }

        public void Dispose()
        {
            // The reader was created with CloseInput, so closing it also closes the stream
            // underneath. ParseDescriptors and the error paths may already have closed it.
            _xmlReader.Close();
        }

        private void InitializeXMLReader( Stream inStream )
        {
            try
            {
                Stream decompressedStream = GetSidStream( inStream );

                // Comments and whitespace are skipped so that element-by-element parsing sees only
                // content nodes. CloseInput ties the stream's lifetime to the reader.
                XmlReaderSettings settings = new XmlReaderSettings
                {
                    IgnoreComments = true,
                    IgnoreWhitespace = true,
                    CloseInput = true
                };

                // The reader takes either the decompressing GZipStream or the caller's stream,
                // depending on GetSidStream.
                _xmlReader = XmlReader.Create( decompressedStream, settings );
            }
            catch( Exception e )
            {
                Trace.WriteLine("Error initializing SID document. " + e.Message);
                throw;
            }
        }

        private Stream GetSidStream( Stream inStream )
        {
            GZipStream gzipStream = null;
            FormattedStream formattedStream = null;

            try
            {
                // only decompress if the gzip format specifier is found
                formattedStream = new FormattedStream( inStream );
                // The GZipStream reads through the FormattedStream, which exposes the detected
                // format, so the bytes already inspected for the format check stay in the
                // decompressed data.
                gzipStream = new GZipStream( formattedStream, CompressionMode.Decompress );

                // For gzip input the decompressing wrapper is returned, and it owns both inner
                // streams from then on.
                if( formattedStream.FormatType == FormattedStream.EncodingFormatType.GZip )
                {
                    return gzipStream;
                }
                // For plain input the original stream is rewound to position 0, the start of the
                // stream and not where it stood when passed in. This needs a seekable stream. A
                // non-seekable one throws NotSupportedException, and the catch below closes the
                // wrappers and rethrows.
                inStream.Position = 0;
                return inStream;
            }
            catch( Exception e )
            {
                // The wrappers are closed only on failure. On success the returned stream is owned
                // by the XmlReader.
                if( gzipStream != null )
                {
                    gzipStream.Close();
                }
                if( formattedStream != null )
                {
                    formattedStream.Close();
                }
                throw e;
            }
        }

        private SidAttributesDescriptor SidAttributes
        {
            get
            {
                // Reading any header-backed property before the content parses the header and
                // advances the reader past it. ParseDescriptors then sees that _sidAttributes is
                // set and skips the header.
                if( _sidAttributes == null )
                {
                    ParseSidAttributes();
                }

                return _sidAttributes;
            }
        }

        #region Comparison
        /// <summary>
        /// determine if the parameters in this database are are the same (type, size, name) in the other document
        /// </summary>
        /// <param name="otherSidDocument"></param>
        /// <param name="differencesCallback"></param>
        public void Compare( SidDocument otherSidDocument, ISidDifferencesCallback differencesCallback )
        {
            // Names here that appear nowhere in the other document are reported through
            // ParameterRemoved.
            GetMissingParameters( otherSidDocument, differencesCallback.ParameterRemoved );
            // The same check runs in reverse, so names found only in the other document are
            // reported through ParameterAdded.
            otherSidDocument.GetMissingParameters( this, differencesCallback.ParameterAdded );
            // Runs last and covers only names present in both documents, either in the same kind
            // of collection or in a different kind.
            GetParameterDifferences( otherSidDocument, differencesCallback );
        }

        /// <summary>
        /// NOTE: Equality based only on SID Attributes
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals( object obj )
        {
            SidDocument sidDoc = obj as SidDocument;
            // Both this and GetHashCode go through SidAttributes, so they parse the header of both
            // documents, and two documents with equal headers are equal whatever their content.
            return sidDoc != null && (SidAttributes.Equals( sidDoc.SidAttributes ));
        }

        /// <summary>
        /// NOTE: Hash Code based only on SID Attributes
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            return SidAttributes.GetHashCode();
        }

        #endregion //Comparison

        #region Private Methods

        private void ParseSidAttributes()
        {
            try
            {
                // Reads the header from the current reader position, so it must run before
                // ParseContent uses the same reader.
                _sidAttributes = new SidAttributesDescriptor( _xmlReader );

                // Supported versions are 2 through 23. For example, a header with version 1 or 24
                // closes the reader and throws here.
                if( !SupportedSidVersions.Contains( _sidAttributes.SchemaVersion ) )
                {
                    if( _xmlReader != null )
                    {
                        _xmlReader.Close();
                    }

                    // This XmlException is caught just below, so the caller actually gets a
                    // FormatException with the message "Invalid SID format." and this exception as
                    // inner.
                    throw new XmlException( String.Format( "Invalid SID file. Unsupported schema version({0}).", _sidAttributes.SchemaVersion ) );
                }
            }
            catch( XmlException exception )
            {
                // XML, number-format and overflow errors from the header all leave through
                // HandleException as a FormatException.
                HandleException( exception );
            }
            catch( FormatException exception )
            {
                HandleException( exception );
            }
            catch( OverflowException exception )
            {
                HandleException( exception );
            }
        }

        private void ParseDescriptors()
        {
            if( _contentHasBeenParsed )
            {
                return;
            }
            // The flag is raised before parsing so that getters called from ParseContent and the
            // validators do not re-enter this method.
            _contentHasBeenParsed = true;

            try
            {
                // The header must be consumed before the content. If a header property was read
                // earlier, this step is skipped.
                if( _sidAttributes == null )
                {
                    ParseSidAttributes();
                }

                ParseContent();
                // The reader is closed once the whole content is in memory. Later calls only read
                // the descriptor tables.
                _xmlReader.Close();
            }
            catch( Exception e )
            {
                // Any failure is wrapped, including FormatExceptions thrown by the validators,
                // which then become the inner exception of a new FormatException.
                HandleException( e );
            }
        }

        private void HandleException( Exception e )
        {
            // Always throws. It traces the message and closes the reader first, so the stream is
            // released whichever parse step failed.
            Trace.WriteLine( "Exception thrown while parsing SID file. Exception: " + e.Message, "SID Parser" );
            _xmlReader.Close();
            throw new FormatException( "Invalid SID format.", e );
        }

        private void ParseContent()
        {
            // Fresh tables are created for each parse. The parsers below receive and fill these
            // same instances.
            _lookupTableDescriptors = new Hashtable();
            _arrayDescriptors = new Hashtable();
            _parameterDescriptors = new Hashtable();
            _constantDescriptors = new Hashtable();
            _enumerationDescriptors = new Hashtable();
            _functionDescriptors = new Hashtable();
			_groupDescriptors = new Hashtable();
            _eventStatusDescriptors = new HybridDictionary();
            _bitVectorEventDescriptors = new HybridDictionary();
            _logicMgrDescriptors = new HybridDictionary();
            _structureDescriptors = new Dictionary<string, StructureDescriptor>();
            _structureParameterDescriptors = new Dictionary<ParameterName, StructureParameterDescriptor>();

            XmlDocument xmlDoc = new XmlDocument();
            // ReadNode loads the entire root element into a DOM, so everything after it works on
            // in-memory nodes.
            XmlNode topLevelNode = xmlDoc.ReadNode( _xmlReader );

            // because ReadNode() above moves the XmlReader past the top level node,
            // we work with the topLevelNode.ChildNodes. If we attempt to get the next node from the XmlReader
            // we will lose the correct node (ie. we skip one node).
            foreach( XmlNode childNode in topLevelNode.ChildNodes )
            {
                switch( childNode.Name )
                {
                    case "Commands":
                        // Later SaveValues or LockIO entries overwrite earlier ones.
                        // ParseNonVolatileProtocol can also replace SaveValuesCommand.
                        ParseCommands( childNode );
                        break;
                    case "Namespace":
                        // Each namespace gets a new empty Stack and fills the shared tables
                        // directly. When any element is reached, the tables hold only what earlier
                        // elements added, so document order shapes what each parser can see.
                        new NamespaceParser( _sidAttributes.SchemaVersion, childNode, _lookupTableDescriptors, _arrayDescriptors,
                                                _parameterDescriptors, _constantDescriptors, _enumerationDescriptors,
                                                _eventStatusDescriptors, _bitVectorEventDescriptors, _logicMgrDescriptors,
                                                _structureDescriptors, _structureParameterDescriptors,
                                                new Stack(), _sidAttributes.NullTerminateMaxLengthString ).ParseNamespace();
                        break;

                    case "DataItem":
                        new DataItemParser( _sidAttributes.SchemaVersion, childNode, _arrayDescriptors, _parameterDescriptors,
                                            _enumerationDescriptors, _sidAttributes.NullTerminateMaxLengthString ).ParseDataItem();
                        break;

                    case "Constant":
                        ConstantDescriptor.Parse(_sidAttributes.SchemaVersion,  childNode, _constantDescriptors, string.Empty );
                        break;

                    case "LookupTable":
                        // Lookup tables receive the array and parameter tables as they stand at
                        // this point in the document.
                        new LookupTableParser( childNode, _lookupTableDescriptors, _arrayDescriptors, _parameterDescriptors ).ParseTable();
                        break;

                    // NOTE: XCP support moved into standard SID parsing. There is no longer a <SID type="XCP"> encapsulate the standard SID nodes.
                    case "NonVolatileProtocol":
                        ParseNonVolatileProtocol( childNode );
                        break;

                    case "CommunicationProperties":
                        // Only the element's first child is handed to the XCP configuration.
                        _xcpApplicationProtocolConfiguration.ParseCommunicationProperties( childNode.ChildNodes[0] );
                        break;

                    case "SecurityProtocols":
                    case "SecurityProtocol":
                    case "SecurityProtocol-ServlinkMsg":
                    case "SecurityProtocol-ServlinkDA":
                    case "SecurityProtocol-AccountBased":
                    case "SecurityProtocol-Seed-Key":
                        // Any of these six element names builds the security descriptor. A later
                        // one replaces an earlier one, but the command-security list is shared and
                        // keeps whatever each one added.
                        _securityDescriptor = new SecurityDescriptor( _sidAttributes.SchemaVersion, childNode, _securityDllDirectory, _xcpApplicationProtocolConfiguration, _sidAttributes.NullTerminateMaxLengthString, _commandSecurityLevelDescriptors );
                        break;

                    case "CommandSecurityLevels":
                        _commandSecurityLevelDescriptors.AddRange( CommandSecurityLevelDescriptor.ParseCommandSecurityLevels( childNode ) );
                        break;

                    case "SettingsPolicies":
                        ParseSettingsPolicies( childNode );
                        break;

                    case "Enumeration":
                        EnumerationDescriptor.Parse( childNode, _enumerationDescriptors, null );
                        break;

                    case "Group":
                        GroupDescriptor.Parse( childNode, _groupDescriptors );
                        break;
                    case "Function":
                        FunctionDescriptor.Parse( _sidAttributes.SchemaVersion,  childNode, _functionDescriptors );
                        break;

                    case "LegacyFunction1":
                        LegacyFunction1Descriptor.Parse( _sidAttributes.SchemaVersion,  childNode, _functionDescriptors );
                        break;

                    case "LegacyFunction2":
                        LegacyFunction2Descriptor.Parse(_sidAttributes.SchemaVersion, childNode, _functionDescriptors );
                        break;

                    case "LegacyFunction3":
                        LegacyFunction3Descriptor.Parse(_sidAttributes.SchemaVersion, childNode, _functionDescriptors );
                        break;

                    case "MomentaryFunction":
                    case "MomentaryBooleanFunction":
                        // Momentary functions share the function table with ordinary and legacy
                        // functions, so a name defined twice across these elements collides in one
                        // table.
                        MomentaryFunctionDescriptor.Parse(_sidAttributes.SchemaVersion, childNode, _functionDescriptors, _enumerationDescriptors );
                        break;

                    case "EventStatus":
                        EventStatusDescriptor.Parse(_sidAttributes.SchemaVersion, childNode, _eventStatusDescriptors, _enumerationDescriptors );
                        break;
                    
                    case "LogicManager":
                        LogicManagerDescriptor.Parse( childNode, _logicMgrDescriptors, _enumerationDescriptors );
                        break;

                    case "Structure":
                        StructureDescriptor.Parse( childNode, _sidAttributes.SchemaVersion, _structureDescriptors, _enumerationDescriptors, String.Empty, _sidAttributes.NullTerminateMaxLengthString );
                        break;
                    case "StructureItem":
                        // Structure items resolve against the structure and parameter tables
                        // filled by earlier elements.
                        StructureParameterDescriptor.Parse( childNode, _structureParameterDescriptors, _structureDescriptors, _parameterDescriptors, String.Empty );
                        break;

                    default:
                        // Unknown elements are traced and skipped, not treated as errors.
                        Trace.WriteLine( String.Format( "Unsupported element ({0}) found in Service Interface Definition in SID File.", childNode.Name ), "SID Parser" );
                        break;
                }
            }
            // Validation runs only after every element is read. The protocol check needs the
            // complete function table, and computed initial values are filled only after
            // dependency validation has removed broken parameters.
            ValidateNonVolatileProtocol();
            ValidateParameterDependencies();
            ValidateComputedParameterInitialValues();
            ValidateLookupTableDependencies();
            ValidateCommands();
        }

        private void ValidateCommands()
        {
            // Both commands get the same check. A command that is absent or names no function
            // passes untouched.
            ValidateFunctionCommandDescriptor( SaveValuesCommand, "Save Values" );
            ValidateFunctionCommandDescriptor( LockIOCommand, "Lock I/O" );
        }

        private void ValidateFunctionCommandDescriptor( FunctionCommandDescriptor commandDescriptor, string commandName )
        {
            if( commandDescriptor == null ||
                commandDescriptor.Function == null )
            {
                return;
            }

            // A command that names a function missing from the table is fatal. The reader is
            // closed before the FormatException is thrown.
            if( _functionDescriptors[commandDescriptor.Function] == null )
            {
                if( _xmlReader != null )
                {
                    _xmlReader.Close();
                }
                throw new FormatException( "Missing or invalid function referenced in " + commandName + " command in SID file: " + commandDescriptor.Function.DisplayName + "." );
            }
            // The as-cast gives null for any entry that is not a FunctionDescriptor, and such an
            // entry skips the permissive checks below.
            FunctionDescriptor functionDescr = _functionDescriptors[commandDescriptor.Function] as FunctionDescriptor;

            if( functionDescr?.PermissiveDescriptor == null )
            {
                return;
            }

            // This reads through the ParameterDescriptors getter, which returns at once because
            // the parse flag is already set. Only the first failing check in the chain acts.
            ParameterDescriptor param = ParameterDescriptors[functionDescr.PermissiveDescriptor.PermissiveParameter] as ParameterDescriptor;
            if( param == null )
            {
                Trace.WriteLine( string.Format( "Missing Permissive.Parameter data item for function {0} in SID file", functionDescr.Name ), "SID Parser" );
                functionDescr.RemovePermissiveDescriptor();
            }
            else if( ! (param.DataTypeDescriptor is BooleanDescriptor) )
            {
                Trace.WriteLine( "Incorrect data type for Permissive.Parameter: " + functionDescr.PermissiveDescriptor.PermissiveParameter.DisplayName + " for command in SID file", "SID Parser" );
                functionDescr.RemovePermissiveDescriptor();
            }
            else if( functionDescr.PermissiveDescriptor.EnablerFunction != null && !( FunctionDescriptors[functionDescr.PermissiveDescriptor.EnablerFunction] is FunctionDescriptor ) )
            {
                // A bad enabler reference removes only that reference. The permissive parameter
                // stays, unlike the two cases above, which drop the whole permissive descriptor.
                Trace.WriteLine( "Missing Permissive.Enabler function for reference " + functionDescr.PermissiveDescriptor.EnablerFunction.DisplayName + " in SID file", "SID Parser" );
                functionDescr.PermissiveDescriptor.RemoveEnablerFunctionReference();
            }
        }

        private void ValidateParameterDependencies()
        {
            List<ParameterName> invalidParamNames = new List<ParameterName>();

            // Each parameter is checked against the full table as it was before any removal, in a
            // single pass.
            foreach( ParameterDescriptor parameterDescriptor in _parameterDescriptors.Values )
            {
                if( !parameterDescriptor.ValidateDependencies(_parameterDescriptors) )
                {
                    invalidParamNames.Add( parameterDescriptor.Name );
                }
            }
            // Removal happens after the loop because a Hashtable cannot be modified while it is
            // being enumerated.
            invalidParamNames.ForEach( invalid => _parameterDescriptors.Remove( invalid ) );
        }

        private void ValidateComputedParameterInitialValues()
        {
            // Where is lazy, but the loop below only changes InitialValue and never adds or
            // removes entries, so enumerating the table stays valid.
            IEnumerable<ParameterDescriptor> computedParameterDescriptors = _parameterDescriptors.Values.Cast<ParameterDescriptor>().Where( desc => desc.IsComputed );
            foreach( ParameterDescriptor parameterDescriptor in computedParameterDescriptors )
            {
                // The parent is looked up by the computed parameter's base name, so after
                // dependency validation it is expected to still be in the table.
                ParameterDescriptor parentParameterDescriptorOfComputed = (ParameterDescriptor)_parameterDescriptors[parameterDescriptor.ComputedBaseParameterName];
                // Computed parameter has no initial value - take the parent parameter initial value
                if( parameterDescriptor.InitialValue == null || parentParameterDescriptorOfComputed.InitialValue == null )
                {
                    // Acts only when exactly one of the pair has an initial value. When both have
                    // one or neither does, nothing changes.
                    if( parameterDescriptor.InitialValue != null || parentParameterDescriptorOfComputed.InitialValue != null )
                    {
                        // calculate computed parameter initial value
                        if( parameterDescriptor.InitialValue == null )
                        {
                            // If the parent has a numeric value such as 10, the computed value
                            // becomes the expression evaluated on 10 in invariant culture, as
                            // text. A non-numeric value is copied unchanged.
                            TextValue initialValue = parentParameterDescriptorOfComputed.InitialValue.IsNumeric
                                ? new TextValue( parameterDescriptor.ExpressionDescriptor.Evaluate( parentParameterDescriptorOfComputed.InitialValue, null, CultureInfo.InvariantCulture ).ToString() )
                                : parentParameterDescriptorOfComputed.InitialValue;

                            parameterDescriptor.InitialValue = initialValue;
                        }
                        // calculate parent parameter of computed initial value
                        else
                        {
                            // The reverse case applies the inverse expression to the computed
                            // value and converts the result to the parent's data type. A
                            // non-numeric value is copied unchanged.
                            TextValue initialValue = parameterDescriptor.InitialValue.IsNumeric
                                ? parameterDescriptor.ExpressionDescriptor.InverseEvaluate( parameterDescriptor.InitialValue, CultureInfo.InvariantCulture, parentParameterDescriptorOfComputed.DataTypeDescriptor )
                                : parameterDescriptor.InitialValue;

                            parentParameterDescriptorOfComputed.InitialValue = initialValue;
                        }
                    }
                }
            }
        }

        private void ValidateLookupTableDependencies()
        {
            List<ParameterName> invalidLookupTableNames = new List<ParameterName>();

            // Follows the same collect-then-remove pattern as parameter validation: tables whose
            // dependencies are not in the parameter table are dropped.
            foreach( LookupTableDescriptor descriptor in _lookupTableDescriptors.Values )
            {
                if( !descriptor.HasValidDependencies(_parameterDescriptors) )
                {
                    invalidLookupTableNames.Add( descriptor.Name );
                }
            }
            invalidLookupTableNames.ForEach( invalid => _lookupTableDescriptors.Remove( invalid ) );
        }

        private void ParseSettingsPolicies( XmlNode settingsPoliciesNode )
        {
            // Each attribute name is tested on its own. XmlConvert.ToBoolean accepts true, false,
            // 1 and 0, and throws FormatException for anything else.
            foreach( XmlNode attributeNode in settingsPoliciesNode.Attributes )
            {
                if( attributeNode.Name.Equals( "AllowGroupCombinations" ) )
                {
                    _allowSettingsGroupCombinations = XmlConvert.ToBoolean( attributeNode.Value );
                }

                if( attributeNode.Name.Equals( "StrictConversion" ) )
                {
                    _enforceStrictSettingsConversion = XmlConvert.ToBoolean( attributeNode.Value );
                }

                if( attributeNode.Name.Equals( "AllowPartial" ) )
                {
                    // AllowPartial maps to two states only: true becomes Unrestricted and false
                    // becomes Never. Undefined remains only when the attribute is absent.
                    _allowPartialSettingsCreation = XmlConvert.ToBoolean( attributeNode.Value ) ? PartialSettingsAllowed.Unrestricted : PartialSettingsAllowed.Never;
                }
            }

            foreach( XmlNode childNode in settingsPoliciesNode.ChildNodes )
            {
                if( childNode.Name.Equals( "PreLoadFunction" ) )
                {
                    _preSettingsLoadFunction = new FunctionDescriptor( _sidAttributes.SchemaVersion, childNode );
                    // Hashtable.Add throws if the name is already present, for example if a
                    // Function element with the same name came earlier or the child appears twice.
                    _functionDescriptors.Add( _preSettingsLoadFunction.Name, _preSettingsLoadFunction );
                }

                if( childNode.Name.Equals( "PostLoadFunction" ) )
                {
                    _postSettingsLoadFunction = new FunctionDescriptor( _sidAttributes.SchemaVersion, childNode );
                    _functionDescriptors.Add( _postSettingsLoadFunction.Name, _postSettingsLoadFunction );
                }
            }

            // if the pre-load or post-load isn't parsed, we can not allow the partial settings creation
            if( ( _preSettingsLoadFunction != null && _postSettingsLoadFunction == null )
                || ( _postSettingsLoadFunction != null && _preSettingsLoadFunction == null ) )
            {
                // Pre-load and post-load must be given together or not at all. If only one is
                // given, parsing fails.
                throw new FormatException( "Missing Settings Pre-Load or Post-Load function" );
            }


            // This runs after the attributes are read, so strict specification compatibility
            // overrides StrictConversion="false".
            if( SidAttributes.StrictSpecificationCompatibility )
            {
                _enforceStrictSettingsConversion = true;
            }
        }

        private void ParseNonVolatileProtocol( XmlNode nonVolatileNode )
        {
            foreach( XmlNode attributeNode in nonVolatileNode.Attributes )
            {
                if( attributeNode.Name.Equals( "Type" ) )
                {
                    try
                    {
                        // Enum.Parse is case-sensitive and also accepts numeric strings. Any value
                        // it rejects raises ArgumentException, which is turned into a
                        // FormatException.
                        _nonVolatileProtocol = (NonVolatileProtocolType)Enum.Parse( typeof( NonVolatileProtocolType ), attributeNode.Value );
                        if( _nonVolatileProtocol != NonVolatileProtocolType.None )
                        {
                            // A non-None type creates a SaveValues command bound to the save
                            // function name, replacing any command from the Commands section.
                            SaveValuesCommand = new FunctionCommandDescriptor( NonVolatileSaveProtocolFunctionName, _nonVolatileProtocol );
                        }
                    }
                    catch( ArgumentException )
                    {
                        throw new FormatException( "Invalid NonVolatileProtocol type" );
                    }
                }
                else
                {
                    // Every attribute other than Type logs this line. An element with no
                    // attributes logs nothing and leaves the protocol unchanged.
                    Trace.WriteLine( "Missing NonVolatileProtocol element in SID file.", "SID Parser" );
                }
            }
        }

        private void ValidateNonVolatileProtocol()
        {

            //Legacy SID's placed SaveValues in the commands section
            if( SaveValuesCommand != null && SaveValuesCommand.Function == null )
            {
                // A SaveValues command with no function comes from the Commands section and forces
                // the Servlink protocol, whatever Type said.
                _nonVolatileProtocol = NonVolatileProtocolType.ServlinkSaveValues;
            }

            // Neither of these protocols needs a save function in the table, so validation stops
            // here for them.
            if( _nonVolatileProtocol == NonVolatileProtocolType.None || _nonVolatileProtocol == NonVolatileProtocolType.ServlinkSaveValues )
            {
                return;
            }

            // Every other protocol requires a function named by the save key. If it is missing,
            // the reader is closed and parsing fails.
            object saveFunction = _functionDescriptors[new ParameterName( NonVolatileSaveProtocolFunctionName )];
            if( saveFunction == null )
            {
                if( _xmlReader != null )
                {
                    _xmlReader.Close();
                }
                throw new FormatException( "Missing SaveValues function in SID file." );
            }

            // The stored descriptor's runtime type, not the declared Type attribute, decides the
            // final protocol. The tests run in sequence without else, so a later match overrides
            // an earlier one. If nothing matches, the declared value stays.
            if( saveFunction is FunctionDescriptor )
            {
                _nonVolatileProtocol = NonVolatileProtocolType.NonVolatileGroup;
            }
            if( saveFunction is LegacyFunction1Descriptor )
            {
                _nonVolatileProtocol = NonVolatileProtocolType.LegacyNonVolatileGroup1;
            }
            if( saveFunction is LegacyFunction2Descriptor )
            {
                _nonVolatileProtocol = NonVolatileProtocolType.LegacyNonVolatileGroup2;
            }
            if( saveFunction is LegacyFunction3Descriptor )
            {
                _nonVolatileProtocol = NonVolatileProtocolType.LegacyNonVolatileGroup3;
            }
        }

        private void ParseCommands( XmlNode childNode )
        {
            foreach( XmlNode node in childNode.ChildNodes )
            {
                // Only three child names are accepted here. Anything else throws, which ends the
                // parse with a wrapped FormatException.
                if( node.Name.Equals( "SaveValues" ) )
                {
                    SaveValuesCommand = new FunctionCommandDescriptor( node );
                }
                else if( node.Name.Equals( "LockIO" ) )
                {
                    LockIOCommand = new FunctionCommandDescriptor( node );
                }
                else if( node.Name.Equals( "Command" ) )
                {
                    // These entries join the same list that CommandSecurityLevels elements and
                    // SecurityDescriptor fill.
                    _commandSecurityLevelDescriptors.Add( new CommandSecurityLevelDescriptor( node ) );
                }
                else
                {
                    throw new FormatException( "Unexpected command specified." );
                }
            }
        }

        private void GetMissingParameters( SidDocument otherSidDocument, Action<IParameterDescriptor> missingCallback )
        {
            // A name counts as missing only if it is absent from all five collections of the other
            // document. A name that only moved to another kind is left to CheckDataTypeChanged.
            // The private method is called on the other instance too, which C# allows within the
            // same class.
            foreach( ParameterDescriptor paramDescr in ParameterDescriptors.Values )
            {
                if( !otherSidDocument.ParameterDescriptors.Contains( paramDescr.Name ) &&
                    !otherSidDocument.ArrayDescriptors.Contains( paramDescr.Name ) &&
                    !otherSidDocument.LogicManagerDescriptors.Contains( paramDescr.Name ) &&
                    !otherSidDocument.StructureParameterDescriptors.ContainsKey( paramDescr.Name ) &&
                    !otherSidDocument.LookupTableDescriptors.Contains( paramDescr.Name ) )
                {
                    missingCallback( paramDescr );
                }
            }

            foreach( ParameterDescriptor paramDescr in ArrayDescriptors.Values )
            {
                if( !otherSidDocument.ParameterDescriptors.Contains( paramDescr.Name ) &&
                    !otherSidDocument.ArrayDescriptors.Contains( paramDescr.Name ) &&
                    !otherSidDocument.LogicManagerDescriptors.Contains( paramDescr.Name ) &&
                    !otherSidDocument.StructureParameterDescriptors.ContainsKey( paramDescr.Name ) &&
                    !otherSidDocument.LookupTableDescriptors.Contains( paramDescr.Name ) )
                {
                    missingCallback( paramDescr );
                }
            }

            // Logic managers, lookup tables and structure items go through the same five-way test
            // as parameters and arrays.
            foreach( LogicManagerDescriptor paramDescr in LogicManagerDescriptors.Values )
            {
                if( !otherSidDocument.ParameterDescriptors.Contains( paramDescr.Name ) &&
                    !otherSidDocument.ArrayDescriptors.Contains( paramDescr.Name ) &&
                    !otherSidDocument.LogicManagerDescriptors.Contains( paramDescr.Name ) &&
                    !otherSidDocument.StructureParameterDescriptors.ContainsKey( paramDescr.Name ) &&
                    !otherSidDocument.LookupTableDescriptors.Contains( paramDescr.Name ) )
                {
                    missingCallback( paramDescr );
                }
            }

            foreach( LookupTableDescriptor paramDescr in LookupTableDescriptors.Values )
            {
                if( !otherSidDocument.ParameterDescriptors.Contains( paramDescr.Name ) &&
                    !otherSidDocument.ArrayDescriptors.Contains( paramDescr.Name ) &&
                    !otherSidDocument.LogicManagerDescriptors.Contains( paramDescr.Name ) &&
                    !otherSidDocument.StructureParameterDescriptors.ContainsKey( paramDescr.Name ) &&
                    !otherSidDocument.LookupTableDescriptors.Contains( paramDescr.Name ) )
                {
                    missingCallback( paramDescr );
                }
            }

            foreach( StructureParameterDescriptor paramDescr in StructureParameterDescriptors.Values )
            {
                if( !otherSidDocument.ParameterDescriptors.Contains( paramDescr.Name ) &&
                    !otherSidDocument.ArrayDescriptors.Contains( paramDescr.Name ) &&
                    !otherSidDocument.LogicManagerDescriptors.Contains( paramDescr.Name ) &&
                    !otherSidDocument.StructureParameterDescriptors.ContainsKey( paramDescr.Name ) &&
                    !otherSidDocument.LookupTableDescriptors.Contains( paramDescr.Name ) )
                {
                    missingCallback( paramDescr );
                }
            }
        }

        private void GetParameterDifferences( SidDocument otherSidDocument, ISidDifferencesCallback sidDifferencesCallback )
        {
            // Each pass compares descriptors of the same kind by name, and sends names not found
            // in the same kind to CheckDataTypeChanged.
            GetBasicParameterDifferences( otherSidDocument, sidDifferencesCallback );
            GetArrayDifferences( otherSidDocument, sidDifferencesCallback );
            GetLogicManagerDifferences( otherSidDocument, sidDifferencesCallback );
            GetLookupTableDifferences( otherSidDocument, sidDifferencesCallback );
            GetStructureDifferences( otherSidDocument, sidDifferencesCallback );
        }

        private void GetBasicParameterDifferences( SidDocument otherSidDocument, ISidDifferencesCallback sidDifferencesCallback )
        {
            foreach( ParameterDescriptor paramDescr in ParameterDescriptors.Values )
            {
                // A match in the same kind of collection delegates field-by-field comparison to
                // the descriptor's own Compare.
                if( otherSidDocument.ParameterDescriptors.Contains( paramDescr.Name ) )
                {
                    ParameterDescriptor para = otherSidDocument.ParameterDescriptors[paramDescr.Name] as ParameterDescriptor;
                    paramDescr.Compare( para, sidDifferencesCallback );
                }
                else
                {
                    // A name absent from the other's parameters is checked across the other kinds,
                    // and if found there it is reported as a data-type change.
                    CheckDataTypeChanged( otherSidDocument, paramDescr, sidDifferencesCallback );
                }
            }
        }

        private void GetArrayDifferences( SidDocument otherSidDocument, ISidDifferencesCallback sidDifferencesCallback )
        {
            foreach( ParameterDescriptor paramDescr in ArrayDescriptors.Values )
            {
                if( otherSidDocument.ArrayDescriptors.Contains( paramDescr.Name ) )
                {
                    paramDescr.Compare( otherSidDocument.ArrayDescriptors[paramDescr.Name] as ParameterDescriptor, sidDifferencesCallback );
                }
                else
                {
                    CheckDataTypeChanged( otherSidDocument, paramDescr, sidDifferencesCallback );
                }
            }
        }

        private void GetLogicManagerDifferences( SidDocument otherSidDocument, ISidDifferencesCallback sidDifferencesCallback )
        {
            foreach( LogicManagerDescriptor paramDescr in LogicManagerDescriptors.Values )
            {
                if( otherSidDocument.LogicManagerDescriptors.Contains( paramDescr.Name ) )
                {
                    paramDescr.Compare( otherSidDocument.LogicManagerDescriptors[paramDescr.Name] as LogicManagerDescriptor, sidDifferencesCallback );
                }
                else
                {
                    CheckDataTypeChanged( otherSidDocument, paramDescr, sidDifferencesCallback );
                }
            }
        }

        private void GetLookupTableDifferences( SidDocument otherSidDocument, ISidDifferencesCallback sidDifferencesCallback )
        {
            foreach( LookupTableDescriptor paramDescr in LookupTableDescriptors.Values )
            {
                if( otherSidDocument.LookupTableDescriptors.Contains( paramDescr.Name ) )
                {
                    paramDescr.Compare( otherSidDocument.LookupTableDescriptors[paramDescr.Name] as LookupTableDescriptor, sidDifferencesCallback );
                }
                else
                {
                    CheckDataTypeChanged( otherSidDocument, paramDescr, sidDifferencesCallback );
                }
            }
        }

        private void GetStructureDifferences( SidDocument otherSidDocument, ISidDifferencesCallback sidDifferencesCallback )
        {
            foreach( StructureParameterDescriptor paramDescr in StructureParameterDescriptors.Values )
            {
                if( otherSidDocument.StructureParameterDescriptors.ContainsKey( paramDescr.Name ) )
                {
                    paramDescr.Compare( otherSidDocument.StructureParameterDescriptors[paramDescr.Name], sidDifferencesCallback );
                }
                else
                {
                    CheckDataTypeChanged( otherSidDocument, paramDescr, sidDifferencesCallback );
                }
            }
        }

        private void CheckDataTypeChanged( SidDocument otherSidDocument, IParameterDescriptor descriptor, ISidDifferencesCallback sidDifferencesCallback )
        {
            // The other collections are checked in order: parameters, arrays, logic managers,
            // structure items, lookup tables. The first hit is reported as a change with a single
            // DataType difference. For example, a parameter here that is an array there is
            // reported against the array.
            if( otherSidDocument.ParameterDescriptors.Contains( descriptor.Name ) )
            {
                sidDifferencesCallback.ParameterChanged( descriptor, otherSidDocument.ParameterDescriptors[descriptor.Name] as IParameterDescriptor, new List<ParameterDifferenceType> { ParameterDifferenceType.DataType } );
            }
            else if( otherSidDocument.ArrayDescriptors.Contains( descriptor.Name ) )
            {
                sidDifferencesCallback.ParameterChanged( descriptor, otherSidDocument.ArrayDescriptors[descriptor.Name] as IParameterDescriptor, new List<ParameterDifferenceType> { ParameterDifferenceType.DataType } );
            }
            else if( otherSidDocument.LogicManagerDescriptors.Contains( descriptor.Name ) )
            {
                sidDifferencesCallback.ParameterChanged( descriptor, otherSidDocument.LogicManagerDescriptors[descriptor.Name] as IParameterDescriptor, new List<ParameterDifferenceType> { ParameterDifferenceType.DataType } );
            }
            else if( otherSidDocument.StructureParameterDescriptors.ContainsKey( descriptor.Name ) )
            {
                sidDifferencesCallback.ParameterChanged( descriptor, otherSidDocument.StructureParameterDescriptors[descriptor.Name], new List<ParameterDifferenceType> { ParameterDifferenceType.DataType } );
            }
            else if( otherSidDocument.LookupTableDescriptors.Contains( descriptor.Name ) )
            {
                // A name found in none of the collections produces no call here, because
                // GetMissingParameters has already reported it as removed.
                sidDifferencesCallback.ParameterChanged( descriptor, otherSidDocument.LookupTableDescriptors[descriptor.Name] as IParameterDescriptor, new List<ParameterDifferenceType> { ParameterDifferenceType.DataType } );
            }
        }
        #endregion //Private Methods
    }
}
