/*
 * NUnit tests that build SidDocument instances from the example SID or from small XML texts, and
 * check what each one exposes. Load reads the example into an XmlDocument, lets a test edit its
 * root element and hands the saved bytes to SidDocument. FromText does the same for a string,
 * usually MinimalSid with extra elements spliced in ahead of its "Kept" data item. The comparison
 * tests pass a RecordingCallback that turns each reported difference into a string, so the
 * expected differences can be asserted as one collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using NUnit.Framework;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace Obtanix.Sid
{
    /// <summary>
    /// Loads the example SID (examples/SidExample/Example.sid), or an edited copy of it, and checks
    /// what SidDocument reads from it.
    /// </summary>
    [ TestFixture ]
    public sealed class SidDocumentTest
    {
        /// <summary>
        /// Resolved against the test output directory under a Sid folder, so the example file has
        /// to be copied there for every test that calls Load or reads this path.
        /// </summary>
        internal static readonly string ExamplePath = Path.Combine( TestContext.CurrentContext.TestDirectory, "Sid", "Example.sid" );

        /// <summary>
        /// A null edit yields an unmodified copy. A non-null edit receives the root element and may
        /// add, remove or change nodes before the document is parsed.
        /// </summary>
        internal static SidDocument Load( Action< XmlElement > edit = null )
        {
            var xml = new XmlDocument();
            xml.Load( ExamplePath );
            // The edit runs before Save, so SidDocument only ever sees the changed XML.
            edit?.Invoke( xml.DocumentElement );
            var stream = new MemoryStream();
            xml.Save( stream );
            // Save leaves the stream positioned after the last written byte. Rewinding lets
            // SidDocument read from the start.
            stream.Position = 0;
            return new SidDocument( stream );
        }

        /// <summary>
        /// Looks the name up as a ParameterName and casts the entry to ParameterDescriptor. An
        /// entry of another descriptor type makes the cast throw InvalidCastException.
        /// </summary>
        internal static ParameterDescriptor Parameter( ISidDocument sid, string name )
        {
            return ( ParameterDescriptor )sid.ParameterDescriptors[ new ParameterName( name ) ];
        }

        /// <summary>
        /// Turns the keys into strings sorted with ordinal comparison, so the assertions do not
        /// depend on dictionary order. Under ordinal order "Pressure" comes before "Pressure Raw"
        /// and "Status" before "Status-Alarm", because a shorter prefix sorts first.
        /// </summary>
        private static string[] Names( ICollection keys )
        {
            return keys.Cast< object >().Select( k => k.ToString() ).OrderBy( k => k, StringComparer.Ordinal ).ToArray();
        }

        [ Test ]
        public void LoadsFileOrStreamPlainOrGzipWithItsIdentity()
        {
            byte[] plain = File.ReadAllBytes( ExamplePath );
            var zipped = new MemoryStream();
            // The GZipStream is created with leaveOpen true, so disposing it writes the remaining
            // compressed bytes without closing the target stream.
            using( var gzip = new GZipStream( zipped, CompressionMode.Compress, true ) )
            {
                gzip.Write( plain, 0, plain.Length );
            }
            // Rewound only after the using block ends, once all compressed data has been written.
            zipped.Position = 0;
            var fromFile = new SidDocument( ExamplePath );
            // Three sources are checked: the file path, the raw bytes, and the gzip-compressed
            // bytes. The loop includes fromFile itself, so the equality check also compares it
            // with itself.
            foreach( SidDocument sid in new[] { fromFile, new SidDocument( new MemoryStream( plain ) ), new SidDocument( zipped ) } )
            {
                Assert.AreEqual( new ApplicationIdentifier( "Pump Controller 5418/A", ".sid" ), sid.Identifier );
                Assert.AreEqual( "5418-0001 rev B", sid.Specification );
                Assert.AreEqual( "Example pump controller", sid.ApplicationDescription );
                Assert.AreEqual( 22, sid.SchemaVersion );
                Assert.AreEqual( 32, sid.HandleSize );
                Assert.IsTrue( sid.IsMostSignificantByteFirst );
                Assert.AreEqual( 16, sid.ParameterDescriptors.Count );
                // Documents read from different sources must compare equal to the one loaded from
                // the path.
                Assert.AreEqual( fromFile, sid );
            }
        }

        [ Test ]
        public void ListsEveryDefinition()
        {
            SidDocument sid = Load();
            // Expected names are in ordinal order. Structure fields appear as the structure name,
            // a dot and the field name. "Zone Temperatures" is missing here because it is listed
            // under ArrayDescriptors instead.
            CollectionAssert.AreEqual( new[] { "Alarm Limits.High", "Alarm Limits.Low", "Flow Rate", "Gain", "Last Service", "Operating Mode", "Pressure", "Pressure Raw",
                                               "Pump Name", "Running", "Speed Setpoint", "Status", "Status-Alarm", "Status-Mode", "Status-Stage", "Temperature Offset" },
                                       Names( sid.ParameterDescriptors.Keys ) );
            CollectionAssert.AreEqual( new[] { "Zone Temperatures" }, Names( sid.ArrayDescriptors.Keys ) );
            // The entry in ArrayDescriptors is a ParameterDescriptor whose data type is the
            // ArrayDescriptor that carries the element count.
            Assert.AreEqual( 3, ( ( ArrayDescriptor )( ( ParameterDescriptor )sid.ArrayDescriptors[ new ParameterName( "Zone Temperatures" ) ] ).DataTypeDescriptor ).Size );

            // Single throws unless the example holds exactly one structure parameter.
            StructureParameterDescriptor limits = sid.StructureParameterDescriptors.Values.Single();
            Assert.AreEqual( "Alarm Limits", limits.Name.ToString() );
            // Fields keep declaration order, Low before High, unlike the sorted key list above.
            CollectionAssert.AreEqual( new[] { "Low", "High" }, limits.Fields.Select( f => f.Name ) );
            // The structure's initial value renders as its field values joined by a space.
            Assert.AreEqual( "-10 80", limits.InitialValue.ToString() );

            var mode = ( EnumeratedIntegerDescriptor )Parameter( sid, "Operating Mode" ).DataTypeDescriptor;
            CollectionAssert.AreEqual( new[] { "Off", "Manual", "Auto" }, mode.Enumeration.Elements.Select( e => e.Name ) );
            Assert.AreEqual( "Auto", Parameter( sid, "Operating Mode" ).InitialValue.ToString() );

            var clear = ( FunctionDescriptor )sid.FunctionDescriptors[ new ParameterName( "ClearFaults" ) ];
            Assert.AreEqual( 1u, clear.InvokeValue );
            Assert.AreEqual( 20u, clear.InvokeParameterDescriptor.CommunicationProperties.ServlinkHandle );
            Assert.AreEqual( "Fault Mask", clear.ParameterDescriptors.Single().Name.ToString() );
            // ErrorMessages is indexed by the function's error code, here 2.
            Assert.AreEqual( "Pump is running", clear.ErrorMessages[ 2 ] );
            Assert.IsTrue( clear.RequiresConfirmation );

            var group = ( GroupDescriptor )sid.GroupDescriptors[ "Pump Settings" ];
            Assert.IsTrue( sid.SupportsGroups );
            // Checks membership in both directions: one name inside the group and one outside it.
            Assert.IsTrue( group.IncludesParameter( new ParameterName( "Operating Mode" ) ) );
            Assert.IsFalse( group.IncludesParameter( new ParameterName( "Pump Name" ) ) );
        }

        [ Test ]
        public void ListsNamespacesConstantsLookupTablesAndEventStatus()
        {
            // Each splice replaces the opening text of the "Kept" data item with new elements
            // followed by that same text, so the additions land just before it. Nested namespaces
            // prefix names with dotted paths, which gives "Drive.Poles" and "Drive.Curve.Input".
            SidDocument sid = FromText( MinimalSid.Replace( "<DataItem Name=\"Kept\"",
                "<Namespace Name=\"Drive\"><Constant Name=\"Poles\"><Integer Size=\"8\" IsSigned=\"false\" /><Value>4</Value><Units>poles</Units></Constant>" +
                "<Namespace Name=\"Curve\"><DataItem Name=\"Input\" Handle=\"40\" Access=\"ReadWrite\"><Integer Size=\"16\" IsSigned=\"false\" /></DataItem>" +
                "<DataItem Name=\"Points\" Handle=\"41\" Access=\"ReadWrite\"><Array Size=\"3\"><Integer Size=\"16\" IsSigned=\"false\" /></Array></DataItem>" +
                "<DataItem Name=\"Output\" Handle=\"42\" Access=\"ReadWrite\"><Array Size=\"3\"><Integer Size=\"16\" IsSigned=\"true\" /></Array></DataItem></Namespace></Namespace>" +
                "<LookupTable OutputArray=\"Drive.Curve.Output\"><Index Name=\"Drive.Curve.Points\" Input=\"Drive.Curve.Input\" /></LookupTable>" +
                "<EventStatus Name=\"Faults\" Handle=\"50\" StateHandle=\"51\" CommandHandle=\"52\" SelectorHandle=\"53\">" +
                "<Attribute Name=\"Severity\" IsConst=\"true\"><Integer Size=\"8\" IsSigned=\"false\" /></Attribute>" +
                "<Attribute Name=\"Count\" IsConst=\"false\"><Integer Size=\"16\" IsSigned=\"false\" /></Attribute>" +
                "<Event Identifier=\"1\" Name=\"Overheat\"><Constant>3</Constant></Event><Event Identifier=\"2\" Name=\"Dry run\"><Constant>2</Constant></Event></EventStatus>" +
                "<DataItem Name=\"Kept\"" ) );
            var poles = ( ConstantDescriptor )sid.ConstantDescriptors[ new ParameterName( "Drive.Poles" ) ];
            Assert.AreEqual( "4 poles", poles.Value + " " + poles.Units );
            // The constant and the two arrays are absent from ParameterDescriptors. "No Handle"
            // from MinimalSid is absent as well.
            CollectionAssert.AreEqual( new[] { "Also Kept", "Drive.Curve.Input", "Kept" }, Names( sid.ParameterDescriptors.Keys ) );
            CollectionAssert.AreEqual( new[] { "Drive.Curve.Output", "Drive.Curve.Points" }, Names( sid.ArrayDescriptors.Keys ) );
            // Lookup tables are keyed by their output array. Index arrays come back as
            // descriptors, while inputs stay as parameter names.
            var table = ( LookupTableDescriptor )sid.LookupTableDescriptors[ new ParameterName( "Drive.Curve.Output" ) ];
            Assert.AreEqual( "Drive.Curve.Points", table.IndexArrayDescriptors.Single().Name.ToString() );
            Assert.AreEqual( "Drive.Curve.Input", table.InputParameterNames.Single().ToString() );

            var faults = ( EventStatusDescriptor )sid.EventStatusDescriptors[ new ParameterName( "Faults" ) ];
            // Each of the four handle attributes maps to its own communication properties. The
            // expected array follows the order of those attributes.
            CollectionAssert.AreEqual( new uint?[] { 50, 51, 52, 53 }, new[] { faults.CommunicationProperties, faults.StateCommunicationProperties,
                                                                              faults.CommandCommunicationProperties, faults.SelectorCommunicationProperties }.Select( c => c.ServlinkHandle ) );
            // The attribute list begins with "ID" and "Event", which the XML does not declare,
            // followed by the declared attributes in order.
            CollectionAssert.AreEqual( new[] { "ID", "Event", "Severity", "Count" }, faults.Attributes.Select( a => a.Name ) );
            Assert.AreEqual( 2, faults.Events.Length );
            // The commands "Reset" and "Reset All" are expected even though the XML declares no
            // commands for this event status.
            CollectionAssert.AreEqual( new[] { "Reset", "Reset All" }, faults.Commands.Select( c => c.Name ) );
        }

        /// <summary>
        /// Records each callback as one string, so a whole comparison can be asserted as a
        /// collection of text.
        /// </summary>
        private sealed class RecordingCallback : ISidDifferencesCallback
        {
            public readonly List< string > Events = new List< string >();

            public void ParameterRemoved( IParameterDescriptor otherParameterDescriptor )
            {
                Events.Add( "removed " + otherParameterDescriptor.Name );
            }

            public void ParameterAdded( IParameterDescriptor referenceParameterDescriptor )
            {
                Events.Add( "added " + referenceParameterDescriptor.Name );
            }

            public void ParameterChanged( IParameterDescriptor referenceParameterDescriptor, IParameterDescriptor otherParameterDescriptor, IEnumerable< ParameterDifferenceType > differences )
            {
                // Differences are sorted by the enum's underlying values, so the text is the same
                // whatever order Compare reports them in.
                Events.Add( "changed " + referenceParameterDescriptor.Name + ": " + string.Join( ", ", differences.OrderBy( d => d ) ) );
            }
        }

        [ Test ]
        public void ComparesWithAnEditedCopy()
        {
            // Removing "Running" and appending a renamed clone shows up as one removal plus one
            // addition, not as a rename. The other edits change one maximum, one security level
            // and one structure field's integer size.
            SidDocument edited = Load( root =>
            {
                XmlNode running = root.SelectSingleNode( "DataItem[@Name='Running']" );
                var added = ( XmlElement )running.Clone();
                added.SetAttribute( "Name", "Outlet Valve Open" );
                root.RemoveChild( running );
                root.AppendChild( added );
                // XPath here is relative to the root element, so only top-level data items match.
                root.SelectSingleNode( "DataItem[@Name='Speed Setpoint']/Maximum" ).InnerText = "3000";
                root.SelectSingleNode( "DataItem[@Name='Speed Setpoint']/Security/@Level" ).Value = "1";
                root.SelectSingleNode( "Structure/Field[@Name='High']/Integer/@Size" ).Value = "32";
            } );
            var callback = new RecordingCallback();
            // The unedited document is the reference and the edited copy is the other.
            // AreEquivalent ignores the order of events.
            Load().Compare( edited, callback );
            // The field's size change is reported twice: once for the field "Alarm Limits.High"
            // and once for its structure "Alarm Limits".
            CollectionAssert.AreEquivalent( new[] { "removed Running", "added Outlet Valve Open", "changed Speed Setpoint: RangeLimit, Security",
                                                    "changed Alarm Limits.High: DataType, RangeLimit", "changed Alarm Limits: DataType, RangeLimit" },
                                            callback.Events );
        }

        [ Test ]
        public void ReadsSettingsNonVolatileSecurityAndXcpPolicy()
        {
            SidDocument sid = Load();
            // Settings include the structure and both of its fields, but leave out names such as
            // "Flow Rate", "Running" and "Status".
            CollectionAssert.AreEquivalent( new[] { "Alarm Limits", "Alarm Limits.High", "Alarm Limits.Low", "Gain", "Operating Mode", "Pressure", "Pressure Raw", "Pump Name",
                                                    "Speed Setpoint", "Temperature Offset" },
                                            sid.Settings.Select( s => s.Name.ToString() ) );
            Assert.IsFalse( sid.AllowSettingsGroupCombinations );
            Assert.AreEqual( PartialSettingsAllowed.Unrestricted, sid.AllowPartialSettingsCreation );
            Assert.IsFalse( sid.EnforceStrictSettingsConversion );
            Assert.IsTrue( sid.AllowSettingsCreationFromDefaultValues );
            Assert.AreEqual( NonVolatileProtocolType.ServlinkSaveValues, sid.NonVolatileProtocol );
            CollectionAssert.AreEquivalent( new uint[] { 0, 1, 2 }, sid.NonVolatileGroupIds );

            Assert.IsTrue( sid.SupportsServlinkSecurity );
            CollectionAssert.AreEqual( new[] { "Operator", "Service" }, sid.SecurityDescriptor.SecurityLevels.Select( l => l.Name ) );
            // Read and write levels are separate: writing needs level 2, reading needs none.
            Assert.AreEqual( 2, Parameter( sid, "Speed Setpoint" ).WriteSecurityLevel );
            Assert.AreEqual( 0, Parameter( sid, "Speed Setpoint" ).ReadSecurityLevel );
            CollectionAssert.AreEqual( new[] { "ClearFaults 2" }, sid.CommandSecurityLevelDescriptors.Select( c => c.Name + " " + c.Level ) );

            Assert.AreEqual( TimeSpan.FromMilliseconds( 500 ), sid.XcpApplicationProtocolConfiguration.MaxResponseTime );
            Assert.AreEqual( TimeSpan.FromMilliseconds( 20 ), sid.XcpApplicationProtocolConfiguration.MinBusyDelay );
            Assert.AreEqual( TimeSpan.FromSeconds( 10 ), sid.XcpApplicationProtocolConfiguration.MaxProgramStartTime );
            Assert.IsFalse( sid.SupportsXcpSecurity );

            // Removing SecurityProtocol turns off Servlink security. The command levels come only
            // from a Commands element appended in place of CommandSecurityLevels. Appending
            // through InnerXml re-parses the root's whole content, so it runs after the removals
            // have used their selected nodes.
            SidDocument strict = Load( root =>
            {
                root.SelectSingleNode( "SettingsPolicies/@AllowPartial" ).Value = "false";
                root.RemoveChild( root.SelectSingleNode( "SecurityProtocol" ) );
                root.RemoveChild( root.SelectSingleNode( "CommandSecurityLevels" ) );
                root.InnerXml += "<Commands><Command Name=\"Flush\" Level=\"1\" /></Commands>";
            } );
            // Setting the one AllowPartial attribute to false changes two properties: partial
            // creation becomes Never and strict conversion is enforced.
            Assert.AreEqual( PartialSettingsAllowed.Never, strict.AllowPartialSettingsCreation );
            Assert.IsTrue( strict.EnforceStrictSettingsConversion );
            Assert.IsFalse( strict.SupportsServlinkSecurity );
            CollectionAssert.AreEqual( new[] { "Flush 1" }, strict.CommandSecurityLevelDescriptors.Select( c => c.Name + " " + c.Level ) );
        }

        [ Test ]
        public void NullSidDocumentStandsInForAnUnknownApplication()
        {
            var identifier = new ApplicationIdentifier( "Pump Controller 5418/A", ".sid" );
            ISidDocument sid = new NullSidDocument( identifier );
            Assert.AreEqual( identifier, sid.Identifier );
            Assert.AreEqual( "Pump Controller 5418/A", sid.Specification );
            Assert.AreEqual( "Pump Controller 5418/A", sid.ApplicationDescription );
            Assert.IsNull( sid.IdentifierAddress );
            Assert.IsEmpty( sid.ParameterDescriptors );
            Assert.IsEmpty( sid.GroupDescriptors );
            Assert.IsEmpty( sid.Settings );
            Assert.IsEmpty( sid.NonVolatileGroupIds );
            Assert.IsNull( sid.SecurityDescriptor );
            Assert.IsNull( sid.NonVolatileGroupSaveFunction );
            Assert.IsFalse( sid.SupportsGroups || sid.SupportsServlinkSecurity || sid.SupportsXcpSecurity );
            Assert.IsTrue( sid.IsMostSignificantByteFirst );
            Assert.AreEqual( NonVolatileProtocolType.None, sid.NonVolatileProtocol );
            Assert.AreEqual( PartialSettingsAllowed.No, sid.AllowPartialSettingsCreation );
        }

        /// <summary>
        /// The schema version comes from the number in the Sid22.xsd schema location. "Kept"
        /// carries a Handle attribute, "No Handle" has no handle at all, and "Also Kept" takes its
        /// handle from CommunicationProperties. Other tests splice elements in ahead of "Kept".
        /// </summary>
        private const string MinimalSid =
            "<?xml version=\"1.0\"?>\n" +
            "<ServiceInterfaceDefinition xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"Sid22.xsd\" Identifier=\"Minimal\" Specification=\"1\">" +
            "<DataItem Name=\"Kept\" Handle=\"1\"><Integer Size=\"8\" IsSigned=\"false\" /></DataItem>" +
            "<DataItem Name=\"No Handle\"><Integer Size=\"8\" IsSigned=\"false\" /></DataItem>" +
            "<DataItem Name=\"Also Kept\"><Boolean Size=\"8\" /><CommunicationProperties><Servlink Handle=\"2\" /></CommunicationProperties></DataItem>" +
            "</ServiceInterfaceDefinition>";

        private static SidDocument FromText( string text )
        {
            // Encoding.UTF8.GetBytes emits no byte order mark, so the stream holds only the XML
            // text.
            return new SidDocument( new MemoryStream( Encoding.UTF8.GetBytes( text ) ) );
        }

        [ Test ]
        public void DataItemWithoutHandleIsDroppedWhileTheRestLoads()
        {
            // The item without any handle is dropped, while the rest of the document still loads.
            SidDocument sid = FromText( MinimalSid );
            Assert.AreEqual( "Minimal", sid.Identifier.ToString() );
            CollectionAssert.AreEqual( new[] { "Also Kept", "Kept" }, Names( sid.ParameterDescriptors.Keys ) );
            Assert.AreEqual( 2u, Parameter( sid, "Also Kept" ).CommunicationProperties.ServlinkHandle );
        }

        [ Test ]
        public void ArrayWithoutExpressionConvertsEachElement()
        {
            SidDocument sid = FromText( MinimalSid.Replace( "<DataItem Name=\"Kept\"",
                "<DataItem Name=\"Stroke Points\" Handle=\"60\" Access=\"ReadWrite\"><Array Size=\"4\"><Integer Size=\"16\" IsSigned=\"false\" /></Array></DataItem>" +
                "<DataItem Name=\"Kept\"" ) );
            var points = ( ArrayDescriptor )( ( ParameterDescriptor )sid.ArrayDescriptors[ new ParameterName( "Stroke Points" ) ] ).DataTypeDescriptor;
            // An array with no conversion expression hands the value back unchanged: "25" stays
            // "25".
            Assert.AreEqual( "25", points.UserToDevice( new TextValue( "25" ) ).ToString() );
            // Elements come back as ushort values. 40000 fits the unsigned 16-bit range, which
            // tops out at 65535.
            CollectionAssert.AreEqual( new ushort[] { 10, 20, 30, 40000 }, points.ConvertToPrimitive( TextValue.FromSpaceDelimited( "10 20 30 40000" ) ) );
        }

        [ Test ]
        public void CommandSecurityLevelsAreGatheredFromEveryPlaceInAnyOrder()
        {
            // Command levels are spliced into three places: a top-level Commands element, a
            // top-level CommandSecurityLevels element, and CommandSecurityLevels inside the
            // Servlink security protocol.
            SidDocument sid = FromText( MinimalSid.Replace( "<DataItem Name=\"Kept\"",
                "<Commands><Command Name=\"CloseValve\" Level=\"1\" /></Commands>" +
                "<CommandSecurityLevels><Command Name=\"OpenValve\" Level=\"1\" /></CommandSecurityLevels>" +
                "<SecurityProtocols><Authorization><Levels><Level Name=\"Operator\" Number=\"1\" /><Level Name=\"Technician\" Number=\"3\" /></Levels></Authorization>" +
                "<Servlink><CommandSecurityLevels><Command Name=\"CalibrateStroke\" Level=\"3\" /></CommandSecurityLevels><Password /></Servlink></SecurityProtocols>" +
                "<DataItem Name=\"Kept\"" ) );
            var expected = new[] { "CloseValve 1", "OpenValve 1", "CalibrateStroke 3" };
            // Both lists follow document order, and the document-wide list matches the one on
            // SecurityDescriptor.
            CollectionAssert.AreEqual( expected, sid.CommandSecurityLevelDescriptors.Select( c => c.Name + " " + c.Level ) );
            CollectionAssert.AreEqual( expected, sid.SecurityDescriptor.CommandSecurityLevelDescriptors.Select( c => c.Name + " " + c.Level ) );
        }

        /// <summary>
        /// Two cases: declaration present with schema 24, and declaration removed with schema 22.
        /// Each expects its own reason text.
        /// </summary>
        [ TestCase( "<?xml version=\"1.0\"?>\n", "Sid24.xsd", "Unsupported schema version(24)" ) ]
        [ TestCase( "", "Sid22.xsd", "Missing declaration element" ) ]
        public void RejectsAnUnreadableRoot( string declaration, string schema, string reason )
        {
            // The constructor returns without an error. The bad root only shows up when a property
            // is first read.
            SidDocument sid = FromText( MinimalSid.Replace( "<?xml version=\"1.0\"?>\n", declaration ).Replace( "Sid22.xsd", schema ) );
            // The discard assignment forces the Identifier getter to run. The failure arrives as a
            // FormatException with the reason in its InnerException.
            var error = Assert.Throws< FormatException >( () => _ = sid.Identifier );
            StringAssert.Contains( reason, error.InnerException.Message );
        }

        [ Test ]
        public void ArraysKeepTheNullTerminationSettingAndTheirMaximumPercentageChange()
        {
            // With NullTerminateMaxLengthStrings set to false, each string of maximum size 4 takes
            // 4 bytes, so two elements give 2 × 4 = 8 bytes.
            SidDocument sid = FromText( MinimalSid.Replace( "Specification=\"1\"", "Specification=\"1\" NullTerminateMaxLengthStrings=\"false\"" ).Replace( "<DataItem Name=\"Kept\"",
                "<DataItem Name=\"Tags\" Handle=\"61\"><Array Size=\"2\"><String MaximumSize=\"4\" /></Array></DataItem><DataItem Name=\"Kept\"" ) );
            Assert.AreEqual( 8, ( ( ParameterDescriptor )sid.ArrayDescriptors[ new ParameterName( "Tags" ) ] ).DataTypeDescriptor.ByteCount );

            // MaximumPercentageChange can be set on an array from the example, and reads back as
            // the unsigned value 25.
            var zones = ( ArrayDescriptor )( ( ParameterDescriptor )Load().ArrayDescriptors[ new ParameterName( "Zone Temperatures" ) ] ).DataTypeDescriptor;
            zones.MaximumPercentageChange = 25;
            Assert.AreEqual( 25u, zones.MaximumPercentageChange );
        }

        [ Test ]
        public void EnumeratedBooleanKeepsItsTypeIdThroughSerialization()
        {
            // A Boolean that names an enumeration is loaded as an EnumeratedIntegerDescriptor.
            SidDocument sid = FromText( MinimalSid.Replace( "<DataItem Name=\"Kept\"",
                "<Enumeration Name=\"OnOff\"><Element Name=\"Off\" Value=\"0\" /><Element Name=\"On\" Value=\"1\" /></Enumeration>" +
                "<DataItem Name=\"Pump On\" Handle=\"62\"><Boolean Size=\"8\" Enumeration=\"OnOff\" /></DataItem><DataItem Name=\"Kept\"" ) );
            var flag = ( EnumeratedIntegerDescriptor )Parameter( sid, "Pump On" ).DataTypeDescriptor;
            var info = new SerializationInfo( typeof( EnumeratedIntegerDescriptor ), new FormatterConverter() );
            flag.GetObjectData( info, new StreamingContext() );
            // Three copies are checked: the parsed descriptor, a Json.NET round trip, and one
            // rebuilt through its non-public constructor that takes SerializationInfo and
            // StreamingContext.
            var copies = new[] { flag, JsonConvert.DeserializeObject< EnumeratedIntegerDescriptor >( JsonConvert.SerializeObject( flag ) ),
                                 ( EnumeratedIntegerDescriptor )Activator.CreateInstance( typeof( EnumeratedIntegerDescriptor ), BindingFlags.NonPublic | BindingFlags.Instance,
                                                                                          null, new object[] { info, new StreamingContext() }, null ) };
            foreach( EnumeratedIntegerDescriptor copy in copies )
            {
                var id = new byte[ 1 ];
                copy.WriteServlinkTypeIdToStream( new MemoryDataStream( id, true, false ) );
                // Each copy's one-byte type id has to still be accepted by
                // BooleanDescriptor.BuildDescriptor, so no copy may lose the Boolean type id.
                Assert.IsNotNull( BooleanDescriptor.BuildDescriptor( id[ 0 ] ) );
            }
        }

        [ Test ]
        public void SeparatelyParsedLookupTablesAndLogicManagersCompareEqual()
        {
            string text = MinimalSid.Replace( "<DataItem Name=\"Kept\"",
                "<Enumeration Name=\"OnOff\"><Element Name=\"Off\" Value=\"0\" /><Element Name=\"On\" Value=\"1\" /></Enumeration>" +
                "<LogicManager Name=\"Logic\" Handle=\"70\" InEnum1=\"OnOff\" InEnum2=\"OnOff\" InEnum3=\"OnOff\" DelayOnText=\"On\" DelayOffText=\"Off\" DelayUnits=\"s\" />" +
                "<DataItem Name=\"Input\" Handle=\"40\" Access=\"ReadWrite\"><Integer Size=\"16\" IsSigned=\"false\" /></DataItem>" +
                "<DataItem Name=\"Points\" Handle=\"41\" Access=\"ReadWrite\"><Array Size=\"3\"><Integer Size=\"16\" IsSigned=\"false\" /></Array></DataItem>" +
                "<DataItem Name=\"Output\" Handle=\"42\" Access=\"ReadWrite\"><Array Size=\"3\"><Integer Size=\"16\" IsSigned=\"true\" /></Array></DataItem>" +
                "<LookupTable OutputArray=\"Output\"><Index Name=\"Points\" Input=\"Input\" /></LookupTable><DataItem Name=\"Kept\"" );
            // The same text is parsed twice into separate instances. Compare must report nothing,
            // and the two lookup tables must compare equal as values.
            SidDocument first = FromText( text ), second = FromText( text );
            var callback = new RecordingCallback();
            first.Compare( second, callback );
            CollectionAssert.IsEmpty( callback.Events );
            Assert.AreEqual( first.LookupTableDescriptors[ new ParameterName( "Output" ) ], second.LookupTableDescriptors[ new ParameterName( "Output" ) ] );
        }

        [ Test ]
        public void ComparesAStructureFieldWithAPlainParameterOfTheSameName()
        {
            SidDocument edited = Load( root =>
            {
                // The structure item is replaced by a namespace holding a plain data item, so
                // "Alarm Limits.High" exists in both documents under different kinds. Contains is
                // used because the swap produces other events too.
                root.RemoveChild( root.SelectSingleNode( "StructureItem" ) );
                root.InnerXml += "<Namespace Name=\"Alarm Limits\"><DataItem Name=\"High\" Handle=\"10\" Access=\"ReadWrite\"><Integer Size=\"16\" IsSigned=\"true\" /></DataItem></Namespace>";
            } );
            var callback = new RecordingCallback();
            Load().Compare( edited, callback );
            CollectionAssert.Contains( callback.Events, "changed Alarm Limits.High: DataType" );
        }

        [ Test ]
        public void HiddenParameterStaysHiddenAsASettingAndATimerOfAnotherSizeHasNoDefaultLimits()
        {
            SidDocument sid = FromText( MinimalSid.Replace( "<DataItem Name=\"Kept\"",
                "<DataItem Name=\"Secret\" Handle=\"63\" Hidden=\"true\"><Integer Size=\"8\" IsSigned=\"false\" /></DataItem>" +
                "<DataItem Name=\"Run Time\" Handle=\"64\"><Timer Size=\"24\" /></DataItem><DataItem Name=\"Kept\"" ) );
            // The Hidden flag on the data item carries over to its setting descriptor.
            Assert.IsTrue( Parameter( sid, "Secret" ).ToSettingDescriptor.IsHidden );
            ParameterDescriptor runTime = Parameter( sid, "Run Time" );
            // For a 24-bit timer, the parameter's own minimum and maximum do not count as a range
            // constraint.
            Assert.IsFalse( runTime.DataTypeDescriptor.IsRangeConstrained( runTime.Minimum, runTime.Maximum ) );
        }

        [ Test ]
        public void EveryEncodingNameMapsBackToItself()
        {
            // Walks the non-generic enumerator of names. Each name must survive a name → encoding
            // → name round trip unchanged.
            for( IEnumerator names = EncodingMap.Names; names.MoveNext(); )
            {
                Assert.AreEqual( names.Current, EncodingMap.GetEncodingString( EncodingMap.GetEncoding( ( string )names.Current ) ) );
            }
        }

        [ Test ]
        public void BitFieldNamingAnUnknownEnumerationIsNotLoaded()
        {
            // The bit field names an enumeration, "Missing", that is never defined. The whole
            // structure item is then left out, while the rest of the document loads.
            SidDocument sid = FromText( MinimalSid.Replace( "<DataItem Name=\"Kept\"",
                "<Structure Name=\"Flags\"><Field Name=\"Bits\"><BitFields Size=\"8\" IsSigned=\"false\">" +
                "<Field Name=\"Mode\" Position=\"0\" Size=\"2\" IsSigned=\"false\" Enumeration=\"Missing\" /></BitFields></Field></Structure>" +
                "<StructureItem Name=\"Flag Set\" Structure=\"Flags\" Access=\"ReadWrite\"><CommunicationProperties><Servlink Handle=\"65\" /></CommunicationProperties></StructureItem>" +
                "<DataItem Name=\"Kept\"" ) );
            CollectionAssert.IsEmpty( sid.StructureParameterDescriptors );
            CollectionAssert.AreEqual( new[] { "Also Kept", "Kept" }, Names( sid.ParameterDescriptors.Keys ) );
        }

        [ Test ]
        public void StreamThatCannotBeReadFailsTheConstruction()
        {
            // A closed stream fails inside the constructor itself, unlike the format errors above,
            // which surface only when a property is first read.
            var closed = new MemoryStream( Encoding.UTF8.GetBytes( MinimalSid ) );
            closed.Close();
            Assert.Throws< ObjectDisposedException >( () => new SidDocument( closed ) );
        }
    }
}
