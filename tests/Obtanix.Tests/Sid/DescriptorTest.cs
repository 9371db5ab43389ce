/*
 * Tests the SID descriptor layer against the example SID that SidDocumentTest.Load reads once per
 * fixture. Values are made from text with the descriptors and written through MemoryDataStream in
 * both byte orders; the bytes are compared as hex and read back. Other tests build descriptors
 * directly from XML fragments, constructors or Servlink type id bytes, then check input parsing,
 * unit conversion, bit fields, names, encodings, and persistence through JSON, ISerializable and
 * XML. Equality and hashing are checked on copies built independently.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using NUnit.Framework;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace Obtanix.Sid
{
    /// <summary>
    /// Checks the descriptors the example SID yields: device bytes, text input, engineering units,
    /// bit fields, names and encodings, JSON, XML fragments and Servlink type ids.
    /// </summary>
    [ TestFixture ]
    public sealed class DescriptorTest
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private SidDocument _sid;

        [ OneTimeSetUp ]
        public void LoadExample()
        {
            _sid = SidDocumentTest.Load();
        }

        private ParameterDescriptor Parameter( string name )
        {
            return SidDocumentTest.Parameter( _sid, name );
        }

        private static string Hex( byte[] bytes )
        {
            // Gives bytes as space-separated hex, e.g. 0x05, 0xDC becomes "05 DC".
            return BitConverter.ToString( bytes ).Replace( '-', ' ' );
        }

        private static XmlNode Xml( string text )
        {
            // Parses a fragment and returns its root element, which is what descriptor
            // constructors and Parse take.
            var xml = new XmlDocument();
            xml.LoadXml( text );
            return xml.DocumentElement;
        }

        /// <summary>
        /// 1500 is 0x05DC; in least significant byte first order, bytes are reversed within each
        /// field, not across the whole value.
        /// </summary>
        [ TestCase( "Speed Setpoint", "1500", "05 DC", "DC 05" ) ]
        [ TestCase( "Temperature Offset", "-5", "FB", "FB" ) ]
        [ TestCase( "Operating Mode", "Manual", "01", "01" ) ]
        [ TestCase( "Pump Name", "Pump 1", "50 75 6D 70 20 31 00 00 00 00 00 00 00", "50 75 6D 70 20 31 00 00 00 00 00 00 00" ) ]
        [ TestCase( "Flow Rate", "12.5", "41 48 00 00", "00 00 48 41" ) ]
        [ TestCase( "Running", "1", "01", "01" ) ]
        [ TestCase( "Gain", "-1.25", "FF FE C0 00", "00 C0 FE FF" ) ]
        [ TestCase( "Last Service", "1714566600 250", "66 32 35 C8 00 00 00 FA", "C8 35 32 66 FA 00 00 00" ) ]
        [ TestCase( "Alarm Limits", "-10 80", "FF F6 00 50", "F6 FF 50 00" ) ]
        public void ValueConvertsToDeviceBytesAndBack( string name, string text, string mostSignificantFirst, string leastSignificantFirst )
        {
            // Structures live in their own table, so a name not among the parameters is looked up
            // there.
            IDataTypeDescriptor type = _sid.ParameterDescriptors.Contains( new ParameterName( name ) )
                ? Parameter( name ).DataTypeDescriptor
                : _sid.StructureParameterDescriptors[ new ParameterName( name ) ].DataType;
            TextValue value = type.CreateValue( text );
            foreach( bool leastSignificantByteFirst in new[] { false, true } )
            {
                var bytes = new byte[ type.ByteCount ];
                // The second argument is true for writing and false for reading, as in the read
                // below.
                type.WriteValueToStream( value, new MemoryDataStream( bytes, true, leastSignificantByteFirst ) );
                Assert.AreEqual( leastSignificantByteFirst ? leastSignificantFirst : mostSignificantFirst, Hex( bytes ) );
                // Compares text forms, so the read-back value must format exactly as the value
                // first parsed.
                Assert.AreEqual( value.ToString(), type.ReadValueFromStream( new MemoryDataStream( bytes, false, leastSignificantByteFirst ) ).ToString() );
            }
        }

        [ Test ]
        public void ProgramOnlyWriteAccessAndRawTimesKeepTheirMeaning()
        {
            // Parse takes the attribute node itself; the out value is not used here.
            Assert.AreEqual( AccessType.ProgramOnlyWrite, AccessTypeFunctions.Parse( Xml( "<DataItem Access=\"ProgramOnlyWrite\" />" ).Attributes[ 0 ], "test", out _ ) );
            var bytes = new byte[ 8 ];
            // The raw time text is written as two big-endian 32-bit words, matching the Last
            // Service case above.
            new WgTimeDescriptor( WgTimeDescriptor.WgTimeType.DateTime ).WriteValueToStream( new TextValue( "1714566600 250" ), new MemoryDataStream( bytes, true, false ) );
            Assert.AreEqual( "66 32 35 C8 00 00 00 FA", Hex( bytes ) );
        }

        [ Test ]
        public void EmptyNamesAndValuesStayEmpty()
        {
            Assert.AreEqual( string.Empty, ParameterName.NullParameterName.LastSubName );
            // An array with no elements and an array holding only a null both count zero elements.
            Assert.AreEqual( 0, new TextValue( new TextValue[ 0 ] ).ElementCount );
            Assert.AreEqual( 0, new TextValue( new TextValue[] { null } ).ElementCount );
        }

        [ Test ]
        public void AnalogEnumerationStaysAnalogWhenPersisted()
        {
            // The second argument is the empty string, which this test does not depend on.
            var analog = new EnumerationDescriptor( Xml( "<Enumeration Name=\"Level\" Analog=\"true\"><Element Name=\"Low\" Value=\"0\" /></Enumeration>" ), "" );
            // The analog flag must survive a JSON round trip.
            Assert.IsTrue( JsonConvert.DeserializeObject< EnumerationDescriptor >( JsonConvert.SerializeObject( analog ) ).IsAnalog );
            var info = new System.Runtime.Serialization.SerializationInfo( typeof( EnumerationDescriptor ), new System.Runtime.Serialization.FormatterConverter() );
            // ISerializable round trip: GetObjectData fills info, and the non-public
            // (SerializationInfo, StreamingContext) constructor rebuilds from it.
            analog.GetObjectData( info, default );
            var restored = ( EnumerationDescriptor )Activator.CreateInstance( typeof( EnumerationDescriptor ), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                                                                               null, new object[] { info, default( System.Runtime.Serialization.StreamingContext ) }, null );
            Assert.IsTrue( restored.IsAnalog );
        }

        [ Test ]
        public void StructureFieldsMatchTheirWholeNameAndKeepTheirGroupThroughJson()
        {
            // "Very Low" ends with "Low", so matching a field by only part of its name would mix
            // the two fields up.
            var bands = new StructureDescriptor( new ParameterName( "Bands" ), new[] { new StructureFieldDescriptor( "Low", new IntegerDescriptor( 16, true ) ),
                                                                                        new StructureFieldDescriptor( "Very Low", new IntegerDescriptor( 16, true ) ) } );
            var item = new StructureParameterDescriptor( new ParameterName( "Alarm Bands" ), new CommunicationProperties( 11u ), bands, AccessType.ReadWrite,
                                                         null, 0, 0, null, null, 5u, true );
            ParameterDescriptor[] fields = item.FieldParameterDescriptors;
            // The values are given in reverse field order, but CreateValue still lays them out in
            // field order: "-10 -20".
            var values = new Dictionary< ParameterDescriptor, TextValue > { { fields[ 1 ], new TextValue( "-20" ) }, { fields[ 0 ], new TextValue( "-10" ) } };
            Assert.AreEqual( "-10 -20", item.CreateValue( values ).ToString() );
            // TypeNameHandling.Auto writes type names where a declared type differs from the
            // actual one, so derived descriptors inside the structure come back as the right
            // types.
            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
            Assert.AreEqual( 5u, JsonConvert.DeserializeObject< StructureParameterDescriptor >( JsonConvert.SerializeObject( item, settings ), settings ).NonVolatileGroupId );
        }

        [ Test ]
        public void ArraysConvertElementByElement()
        {
            // The array table holds parameter descriptors; the array type is the data type of that
            // parameter.
            var zones = ( ArrayDescriptor )( ( ParameterDescriptor )_sid.ArrayDescriptors[ new ParameterName( "Zone Temperatures" ) ] ).DataTypeDescriptor;
            var element = new IntegerDescriptor( 16, false );
            // Two handles that each carry a 16-bit unsigned element, so the array is made of two
            // separate parameters.
            var handles = new ArrayList { new MultiParamArrayElementDescriptor( new CommunicationProperties( 30u ), 0, element ),
                                          new MultiParamArrayElementDescriptor( new CommunicationProperties( 31u ), 0, element ) };
            // The three values 215, -30 and 400 are 0x00D7, 0xFFE2 and 0x0190; for the two-handle
            // array, 7 and 513 are 0x0007 and 0x0201.
            foreach( var pair in new[] { Tuple.Create( ( BaseArrayDescriptor )zones, "215 -30 400", "00 D7 FF E2 01 90" ),
                                         Tuple.Create( ( BaseArrayDescriptor )new MultiParameterArrayDescriptor( handles ), "7 513", "00 07 02 01" ) } )
            {
                BaseArrayDescriptor array = pair.Item1;
                var bytes = new byte[ array.ByteCount ];
                var writer = new MemoryDataStream( bytes, true, false );
                foreach( TextValue item in array.CreateValue( pair.Item2 ).Elements )
                {
                    // Writes one element at a time, so the stream advances by one element per
                    // call.
                    array.WriteValueToStream( item, writer );
                }
                Assert.AreEqual( pair.Item3, Hex( bytes ) );
                var reader = new MemoryDataStream( bytes, false, false );
                // Reads Size elements back in order and joins them into one space-delimited value.
                Assert.AreEqual( pair.Item2, new TextValue( Enumerable.Range( 0, array.Size ).Select( i => array.ReadValueFromStream( reader ) ).ToArray() ).ToString() );
                // Neither kind of array has a single Servlink type id to write, so both throw.
                Assert.Throws< NotSupportedException >( () => array.WriteServlinkTypeIdToStream( writer ) );
            }
        }

        [ Test ]
        public void TextInputIsValidatedParsedFormattedAndStepped()
        {
            ParameterDescriptor speed = Parameter( "Speed Setpoint" );
            Assert.IsTrue( speed.CanParse( new TextValue( "2400" ) ) );
            // A negative value is refused for this parameter, while the offset below accepts one.
            Assert.IsFalse( speed.CanParse( new TextValue( "-5" ) ) );
            Assert.IsFalse( speed.IsPartialInputValid( new TextValue( "12a" ) ) );
            // 4000 compares above the parameter's maximum and 99 below its minimum.
            Assert.Greater( speed.DataTypeDescriptor.Compare( new TextValue( "4000" ), speed.Maximum.ConstantValue ), 0 );
            Assert.Less( speed.DataTypeDescriptor.Compare( new TextValue( "99" ), speed.Minimum.ConstantValue ), 0 );

            ParameterDescriptor offset = Parameter( "Temperature Offset" );
            // A lone minus sign may still grow into a number, so it passes as partial input but
            // cannot be parsed.
            Assert.IsTrue( offset.IsPartialInputValid( new TextValue( "-" ) ) );
            Assert.IsFalse( offset.CanParse( new TextValue( "-" ) ) );
            Assert.IsTrue( offset.CanParse( new TextValue( "-5" ) ) );

            Assert.IsTrue( Parameter( "Operating Mode" ).CanParse( new TextValue( "Auto" ) ) );
            Assert.IsFalse( Parameter( "Operating Mode" ).CanParse( new TextValue( "Fast" ) ) );
            Assert.IsTrue( Parameter( "Flow Rate" ).CanParse( new TextValue( "1.5e3" ) ) );
            // The same holds for an exponent with no digits yet.
            Assert.IsFalse( Parameter( "Flow Rate" ).CanParse( new TextValue( "1.5e" ) ) );
            Assert.IsTrue( Parameter( "Flow Rate" ).IsPartialInputValid( new TextValue( "1.5e" ) ) );
            // The boolean shows device value 0 as "False".
            Assert.AreEqual( "False", Parameter( "Running" ).DataTypeDescriptor.CreateValue( "0" ).ToString() );
            Assert.IsFalse( Parameter( "Running" ).CanParse( new TextValue( "maybe" ) ) );

            IDataTypeDescriptor name = Parameter( "Pump Name" ).DataTypeDescriptor;
            // "Main pump 12" has exactly 12 characters, the limit; 13 characters are refused.
            Assert.IsTrue( name.CanParse( new TextValue( "Main pump 12" ) ) );
            Assert.IsFalse( name.CanParse( new TextValue( "Main pump 123" ) ) );
            // A non-ASCII character cannot be stored in this ASCII string.
            Assert.IsFalse( name.CanParse( new TextValue( "P\u00fcmp" ) ) );
            Assert.Throws< ArgumentException >( () => name.CreateValue( "Main pump 123" ) );
            Assert.AreEqual( "Enter up to 12 characters.", ( ( StringDescriptor )name ).WriteConstraintAsString() );

            var number = ( INumericDescriptor )speed.DataTypeDescriptor;
            // N0 in German culture groups thousands with a dot.
            Assert.AreEqual( "1.500", number.Format( new TextValue( "1500" ), "N0", new CultureInfo( "de-DE" ) ) );
            // 1650 and 1350 are 1500 plus and minus 150, a tenth of it; from 7 the step becomes 1
            // rather than 0.7, and 12.5 steps to 13.75 by 1.25.
            Assert.AreEqual( "1650", number.Increment( new TextValue( "1500" ), null, Invariant, number.MaximumPercentageChange ) );
            Assert.AreEqual( "1350", number.Decrement( new TextValue( "1500" ), null, Invariant, number.MaximumPercentageChange ) );
            Assert.AreEqual( "8", number.Increment( new TextValue( "7" ), null, Invariant, number.MaximumPercentageChange ) );
            // An enumeration formats device value 2 as its element name.
            Assert.AreEqual( "Auto", ( ( INumericDescriptor )Parameter( "Operating Mode" ).DataTypeDescriptor ).Format( new TextValue( "2" ), null, Invariant ) );
            var flow = ( INumericDescriptor )Parameter( "Flow Rate" ).DataTypeDescriptor;
            Assert.AreEqual( "13.75", flow.Increment( new TextValue( "12.5" ), "G6", Invariant, flow.MaximumPercentageChange ) );
        }

        [ Test ]
        public void EngineeringUnitsAndBitFields()
        {
            ParameterDescriptor pressure = Parameter( "Pressure" );
            Assert.IsTrue( pressure.IsComputed );
            Assert.AreEqual( "bar", pressure.Units );
            Assert.AreEqual( "2.5", pressure.InitialValue.ToString() );
            Assert.AreEqual( "10", pressure.Maximum.ConstantValue.ToString() );
            // Raw 250 evaluates to 2.5, and 4.2 maps back to raw 420, a factor of 100 each way.
            Assert.AreEqual( "2.5", pressure.ExpressionDescriptor.Evaluate( new TextValue( "250" ), null, Invariant ).ToString() );
            IDataTypeDescriptor raw = Parameter( "Pressure Raw" ).DataTypeDescriptor;
            Assert.AreEqual( "420", pressure.ExpressionDescriptor.InverseEvaluate( new TextValue( "4.2" ), Invariant, raw ).ToString() );
            // 700 has no raw value in range, so the inverse throws instead of clamping.
            Assert.Throws< ArgumentOutOfRangeException >( () => pressure.ExpressionDescriptor.InverseEvaluate( new TextValue( "700" ), Invariant, raw ) );

            var zones = ( ArrayDescriptor )( ( ParameterDescriptor )_sid.ArrayDescriptors[ new ParameterName( "Zone Temperatures" ) ] ).DataTypeDescriptor;
            // The zone values scale by ten: 215 becomes 21.5, and 22.5 goes back to 225.
            Assert.AreEqual( "21.5 -3 40", zones.DeviceToUser( TextValue.FromSpaceDelimited( "215 -30 400" ), null, Invariant ).ToString() );
            Assert.AreEqual( "225", zones.UserToDevice( new TextValue( "22.5" ) ).ToString() );

            var status = ( BitFieldsDescriptor )Parameter( "Status" ).DataTypeDescriptor;
            // Device value 45 splits into the three fields the SID defines, in their declared
            // order.
            CollectionAssert.AreEqual( new[] { "Alarm=True", "Stage=6", "Mode=Auto" },
                                       status.GetFields().Select( f => f.Name + "=" + f.DataTypeDescriptor.ExtractFieldValue( new TextValue( "45" ) ) ) );
            var fields = new Dictionary< ParameterDescriptor, TextValue >
            {
                { Parameter( "Status-Alarm" ), new TextValue( "True" ) },
                { Parameter( "Status-Stage" ), new TextValue( "6" ) },
                { Parameter( "Status-Mode" ), new TextValue( "Auto" ) },
            };
            // Building from the field values gives 45 again.
            Assert.AreEqual( "45", status.CreateValue( fields, null ).ToString() );
            Assert.AreEqual( "Status", Parameter( "Status-Stage" ).BitFieldBaseParameterName.ToString() );
            // Each field is its own derived parameter that names Status as its base.
            Assert.IsTrue( Parameter( "Status-Stage" ).IsDerived );
        }

        [ Test ]
        public void NamesFileNamesAndEncodings()
        {
            var name = new ParameterName( new ParameterName( "Pump" ), "Rate 1.5" );
            // A dot inside a sub-name is doubled in the escaped form, so a single dot still
            // separates sub-names.
            Assert.AreEqual( "Pump.Rate 1..5", name.EscapedName );
            Assert.AreEqual( "Pump.Rate 1.5", name.DisplayName );
            CollectionAssert.AreEqual( new[] { "Pump", "Rate 1.5" }, name.AsArray );
            Assert.AreEqual( "Rate 1.5", name.LastSubName );

            // Encode writes lowercase hex after %, while Decode also accepts uppercase.
            Assert.AreEqual( "A%2fB%3aC%2a", FilenameStringConverter.Encode( "A/B:C*" ) );
            Assert.AreEqual( "A/B:C*", FilenameStringConverter.Decode( "A%2FB%3aC%2A" ) );
            // The identifier decodes %2f in the file name to a slash and encodes it back for
            // AsFilename.
            ApplicationIdentifier identifier = ApplicationIdentifier.CreateFromSidFile( "Pump Controller 5418%2fA", ".sid" );
            Assert.AreEqual( "Pump Controller 5418/A", identifier.ToString() );
            Assert.AreEqual( "Pump Controller 5418%2fA.sid", identifier.AsFilename );
            // Identifiers compare equal regardless of letter case.
            Assert.AreEqual( new ApplicationIdentifier( "PUMP CONTROLLER 5418/A", ".sid" ), identifier );

            Assert.AreEqual( "ASCII", ( ( StringDescriptor )Parameter( "Pump Name" ).DataTypeDescriptor ).EncodingAsSidString() );
            // The third constructor argument sets ByteCount, which comes out as 22 here.
            var wide = new StringDescriptor( Xml( "<String MaximumSize=\"20\" Encoding=\"UTF-16BE\" />" ), true, 22 );
            Assert.AreEqual( "UTF-16BE", wide.EncodingAsSidString() );
            Assert.AreEqual( 22, wide.ByteCount );
            Assert.AreEqual( 30, new StringDescriptor( Xml( "<String MaximumSize=\"32\" Encoding=\"UTF-16LE\" />" ), true, 21 ).MaxSize );
            var bytes = new byte[ 6 ];
            wide.WriteValueToStream( new TextValue( "Hi" ), new MemoryDataStream( bytes, true, false ) );
            // UTF-16BE puts the high byte first, and a two-byte zero terminator follows "Hi".
            Assert.AreEqual( "00 48 00 69 00 00", Hex( bytes ) );
            Assert.AreEqual( "Hi", wide.ReadValueFromStream( new MemoryDataStream( bytes, false, false ) ).ToString() );
            var utf8 = new StringDescriptor( Xml( "<String MaximumSize=\"20\" Encoding=\"UTF-8\" />" ), true, 22 );
            // The encoding name must survive a JSON round trip.
            Assert.AreEqual( "UTF-8", JsonConvert.DeserializeObject< StringDescriptor >( JsonConvert.SerializeObject( utf8 ) ).EncodingAsSidString() );
            // An encoding name that the map does not know throws a FormatException.
            Assert.Throws< FormatException >( () => EncodingMap.GetEncoding( "EBCDIC" ) );
        }

        [ Test ]
        public void DescriptorsPersistThroughJson()
        {
            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
            foreach( object original in new object[] { Parameter( "Operating Mode" ), Parameter( "Pump Name" ), Parameter( "Pressure" ), Parameter( "Status" ),
                                                        _sid.ArrayDescriptors[ new ParameterName( "Zone Temperatures" ) ],
                                                        _sid.StructureParameterDescriptors[ new ParameterName( "Alarm Limits" ) ] } )
            {
                string json = JsonConvert.SerializeObject( original, settings );
                // Deserializes to the original's runtime type, and the JSON text is shown if
                // equality fails.
                object copy = JsonConvert.DeserializeObject( json, original.GetType(), settings );
                Assert.AreEqual( original, copy, json );
            }
        }

        private static string Written( CommunicationProperties properties, string elementName )
        {
            var text = new StringWriter();
            // Disposing the writer flushes it, so the text is complete before ToString.
            using( var writer = new XmlTextWriter( text ) )
            {
                properties.Write( elementName, writer );
            }
            return text.ToString();
        }

        [ Test ]
        public void WritesCommunicationPropertiesAsXml()
        {
            Assert.AreEqual( "<CommunicationProperties><Servlink Handle=\"1\" /></CommunicationProperties>",
                             Written( Parameter( "Speed Setpoint" ).CommunicationProperties, "CommunicationProperties" ) );
            // Servlink, CANopen and XCP values are written in that order as child elements; 0x2000
            // is written in decimal as 8192.
            var all = new CommunicationProperties( 42u, 7u, 0x2000u );
            const string children = "<Servlink Handle=\"42\" /><CANopen Multiplexor=\"7\" /><XCP Address=\"8192\" />";
            string written = Written( all, "StateCommunicationProperties" );
            Assert.AreEqual( "<StateCommunicationProperties>" + children + "</StateCommunicationProperties>", written );
            // Parsing the written XML gives back equal properties.
            Assert.AreEqual( all, CommunicationProperties.Parse( Xml( written ) ) );

            var document = new XmlDocument();
            XmlElement item = document.CreateElement( "StructureItem" );
            // InsertIntoSid wraps the same children in a CommunicationProperties element under the
            // given item.
            all.InsertIntoSid( document, item );
            Assert.AreEqual( "<StructureItem><CommunicationProperties>" + children + "</CommunicationProperties></StructureItem>", item.OuterXml );
            // An element with no known child gives null.
            Assert.IsNull( CommunicationProperties.Parse( Xml( "<CommunicationProperties><Other /></CommunicationProperties>" ) ) );
        }

        [ Test ]
        public void DescriptorsAreBuiltFromServlinkTypeIds()
        {
            var builders = new DescriptorBuilderDelegate[] { IntegerDescriptor.BuildDescriptor, BooleanDescriptor.BuildDescriptor, FloatDescriptor.BuildDescriptor,
                                                             FixedRealDescriptor.BuildDescriptor, StringDescriptor.BuildDescriptor, TimerDescriptor.BuildDescriptor,
                                                             WgTimeDescriptor.BuildDescriptor };
            var originals = new IDataTypeDescriptor[] { new IntegerDescriptor( 8, true ), new IntegerDescriptor( 8, false ), new IntegerDescriptor( 16, true ),
                                                        new IntegerDescriptor( 16, false ), new IntegerDescriptor( 32, true ), new IntegerDescriptor( 32, false ),
                                                        new BooleanDescriptor( 8 ), new FloatDescriptor( FloatDescriptor.PrecisionEnum.Single ), new FixedRealDescriptor( 16, 16 ),
                                                        StringDescriptor.CreateWithNullInMaxSize( Encoding.ASCII, 128 ), new TimerDescriptor( 32, 250f ), new WgTimeDescriptor() };
            foreach( IDataTypeDescriptor original in originals )
            {
                var id = new byte[ 1 ];
                original.WriteServlinkTypeIdToStream( new MemoryDataStream( id, true, false ) );
                // Single requires exactly one builder to accept each id and all the others to
                // return null.
                IDataTypeDescriptor built = builders.Select( build => build( id[ 0 ] ) ).Single( d => d != null );
                // A timer is only checked to come back as a timer; every other descriptor must
                // equal the original.
                Assert.IsTrue( original is TimerDescriptor ? built is TimerDescriptor : original.Equals( built ), original + " from " + id[ 0 ] );
            }
            // No builder accepts 0xFF.
            Assert.IsTrue( builders.All( build => build( 0xFF ) == null ) );
        }

        [ Test ]
        public void EqualDescriptorsAndValuesAreFoundInHashSets()
        {
            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
            StructureParameterDescriptor limits = _sid.StructureParameterDescriptors[ new ParameterName( "Alarm Limits" ) ];
            // The copy comes through JSON, so equality cannot rest on reference identity.
            var copy = JsonConvert.DeserializeObject< StructureParameterDescriptor >( JsonConvert.SerializeObject( limits, settings ), settings );
            // Each factory is called twice, giving two separately built objects that must still
            // compare equal.
            var pairs = new Func< object >[] { () => new EnumerationDescriptor( "Mode", new[] { new EnumerationDescriptor.EnumerationElement( "Auto", 0 ) }, "Other" ),
                                               () => new FloatDescriptor( FloatDescriptor.PrecisionEnum.Single ),
                                               () => new SidDescription( "5418-0001 rev B", "Example pump controller" ),
                                               () => TextValue.FromSpaceDelimited( "-10 80" ) }
                .Select( make => new[] { make(), make() } )
                .Concat( new[] { new object[] { limits, copy }, new object[] { limits.DataType, copy.DataType },
                                 new object[] { new ApplicationIdentifier( "Pump Controller 5418/A", ".sid" ), new ApplicationIdentifier( "PUMP CONTROLLER 5418/A", ".sid" ) } } );
            foreach( object[] pair in pairs )
            {
                Assert.AreEqual( pair[ 0 ], pair[ 1 ] );
                // The HashSet lookup fails unless equal objects also give equal hash codes.
                Assert.IsTrue( new HashSet< object > { pair[ 0 ] }.Contains( pair[ 1 ] ), pair[ 0 ].GetType().Name );
            }
        }
    }
}
