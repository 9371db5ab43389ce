/*
 * Reads one SID file and puts a plain and a gzip-compressed copy through the Obtanix.Sid API,
 * printing each result under a section header. The raw bytes are read once; the same bytes feed
 * the gzip copy and the XML editing, while the loaded document feeds every other step. Each step
 * after loading reads the document on its own, so the steps can be reordered or left out. The
 * helpers at the end look up parameters by name, convert values to and from device bytes through a
 * MemoryDataStream, and produce short type labels and hex strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace SidExample
{
    /// <summary>
    /// Loads Example.sid plain and gzip-compressed, lists its definitions, converts values between
    /// text and device bytes, validates text input, compares the SID with an edited copy, round-trips
    /// a descriptor through JSON and writes a CommunicationProperties fragment back to XML.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Used wherever a culture is passed, so parsing and formatting do not depend on the
        /// machine's regional settings.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        private static void Main( string[] args )
        {
            // Without an argument, the file is read from the directory of the running executable.
            string path = args.Length > 0 ? args[0] : Path.Combine( AppContext.BaseDirectory, "Example.sid" );
            byte[] plain = File.ReadAllBytes( path );

            var sid = new SidDocument( path );
            // The second document is given only the compressed bytes from memory, so its identity
            // and parameter count can be checked against the copy loaded from the path.
            var zipped = new SidDocument( new MemoryStream( Gzip( plain ) ) );
            Section( "Identity" );
            PrintIdentity( "plain", sid );
            PrintIdentity( "gzip ", zipped );
            Console.WriteLine( "gzip copy equals plain: {0}, same parameters: {1}", zipped.Equals( sid ), zipped.ParameterDescriptors.Count == sid.ParameterDescriptors.Count );

            PrintDefinitions( sid );
            ConvertValues( sid );
            ValidateInput( sid );
            // Takes the raw bytes and not the document, because the edit is made on the XML text
            // and then loaded as a new document.
            CompareWithEditedCopy( sid, plain );
            RoundTripThroughJson( sid );
            WriteXmlFragment( sid );
        }

        private static void PrintIdentity( string label, SidDocument sid )
        {
            Console.WriteLine( "{0}: Identifier \"{1}\" (file name {2}), Specification \"{3}\", \"{4}\", schema {5}, handles {6} bit, {7} byte first",
                               label, sid.Identifier, sid.Identifier.AsFilename, sid.Specification, sid.ApplicationDescription,
                               sid.SchemaVersion, sid.HandleSize, sid.IsMostSignificantByteFirst ? "most significant" : "least significant" );
        }

        /// <summary>
        /// Parameters and arrays are sorted by their ToString text with an ordinal comparison, so
        /// their order is the same on every machine; structures, functions and groups print in the
        /// order their collections give.
        /// </summary>
        private static void PrintDefinitions( SidDocument sid )
        {
            Section( "Parameters" );
            foreach( ParameterDescriptor p in Sorted<ParameterDescriptor>( sid.ParameterDescriptors.Values ) )
            {
                // A missing initial value prints "-", and a missing minimum, maximum or units
                // prints nothing, so a null never reaches the format call.
                Console.WriteLine( "{0,-22} {1,-8} {2,-9} handle {3,-2} initial {4,-7} range {5}..{6} {7} security r{8}/w{9} nv {10}{11}",
                                   p.Name, TypeName( p.DataTypeDescriptor ), p.Access, p.CommunicationProperties.ServlinkHandle, p.InitialValue?.ToString() ?? "-",
                                   p.Minimum?.ConstantValue?.ToString() ?? "", p.Maximum?.ConstantValue?.ToString() ?? "", p.Units ?? "",
                                   p.ReadSecurityLevel, p.WriteSecurityLevel, p.NonVolatileGroupId, p.IsComputed ? " computed from " + p.ComputedBaseParameterName : "" );
            }
            Section( "Arrays" );
            foreach( ParameterDescriptor p in Sorted<ParameterDescriptor>( sid.ArrayDescriptors.Values ) )
            {
                // The cast assumes every entry in ArrayDescriptors has an ArrayDescriptor as its
                // data type; any other type throws InvalidCastException.
                var array = (ArrayDescriptor)p.DataTypeDescriptor;
                Console.WriteLine( "{0}: {1} x {2}, handle {3}, {4}", p.Name, array.Size, TypeName( array.DeviceDataType ), p.CommunicationProperties.ServlinkHandle, p.Units );
            }
            Section( "Structures" );
            foreach( StructureParameterDescriptor s in sid.StructureParameterDescriptors.Values )
            {
                // The doubled braces in the format string print as literal braces around the field
                // list.
                Console.WriteLine( "{0}: structure {1} {{ {2} }}, handle {3}, initial {4}", s.Name, s.DataType.Name,
                                   string.Join( ", ", s.Fields.Select( f => TypeName( f.DataTypeDescriptor ) + " " + f.Name + " " + f.Units ) ),
                                   s.Communication.ServlinkHandle, s.InitialValue );
            }
            Section( "Enumerations" );
            // The cast assumes Operating Mode is an enumerated integer; its elements print as
            // name=value pairs.
            var mode = (EnumeratedIntegerDescriptor)Parameter( sid, "Operating Mode" ).DataTypeDescriptor;
            Console.WriteLine( "{0}: {1}", mode.Enumeration.Name, string.Join( ", ", mode.Enumeration.Elements.Select( e => e.Name + "=" + e.Value ) ) );
            Section( "Functions" );
            foreach( FunctionDescriptor f in sid.FunctionDescriptors.Values )
            {
                Console.WriteLine( "{0}: writes {1} to {2} (handle {3}), parameters {4}, confirmation \"{5}\", errors {6}", f.Name, f.InvokeValue,
                                   f.InvokeParameterDescriptor.Name, f.InvokeParameterDescriptor.CommunicationProperties.ServlinkHandle,
                                   string.Join( ", ", f.ParameterDescriptors.Select( p => p.Name ) ), f.ConfirmationMessage,
                                   string.Join( ", ", f.ErrorMessages.Select( e => e.Key + "=" + e.Value ) ) );
            }
            Section( "Groups" );
            foreach( GroupDescriptor g in sid.GroupDescriptors.Values )
            {
                Console.WriteLine( "{0} ({1}): {2}", g.Name, g.Type, string.Join( ", ", g.ParameterNames ) );
            }
            Section( "Security and policies" );
            Console.WriteLine( "Servlink security {0}: levels {1}", sid.SupportsServlinkSecurity,
                               string.Join( ", ", sid.SecurityDescriptor.SecurityLevels.Select( l => l.Number + " " + l.Name ) ) );
            Console.WriteLine( "Command security: {0}", string.Join( ", ", sid.CommandSecurityLevelDescriptors.Select( c => c.Name + " level " + c.Level ) ) );
            Console.WriteLine( "Settings: {0} of them; group combinations {1}, partial settings {2}, strict conversion {3}, from defaults {4}",
                               sid.Settings.Count(), sid.AllowSettingsGroupCombinations, sid.AllowPartialSettingsCreation,
                               sid.EnforceStrictSettingsConversion, sid.AllowSettingsCreationFromDefaultValues );
            // The group IDs are sorted in ascending order so the list prints the same way every
            // time.
            Console.WriteLine( "Non-volatile protocol {0}, groups {1}", sid.NonVolatileProtocol, string.Join( ", ", sid.NonVolatileGroupIds.OrderBy( i => i ) ) );
            // TotalMilliseconds is a double, so a time that is not a whole number of milliseconds
            // prints with a fraction.
            Console.WriteLine( "XCP: max response {0} ms, min busy delay {1} ms", sid.XcpApplicationProtocolConfiguration.MaxResponseTime.TotalMilliseconds,
                               sid.XcpApplicationProtocolConfiguration.MinBusyDelay.TotalMilliseconds );
        }

        /// <summary>
        /// For each value it takes the data type, parses the text into a TextValue, writes it to
        /// bytes in both byte orders, and reads each result back into text. Printing the result
        /// beside the input shows whether the conversion keeps the value.
        /// </summary>
        private static void ConvertValues( SidDocument sid )
        {
            Section( "Values <-> device bytes (most significant first | least significant first)" );
            var values = new[]
            {
                new KeyValuePair<IParameterDescriptor, string>( Parameter( sid, "Speed Setpoint" ), "1500" ),
                new KeyValuePair<IParameterDescriptor, string>( Parameter( sid, "Temperature Offset" ), "-5" ),
                new KeyValuePair<IParameterDescriptor, string>( Parameter( sid, "Operating Mode" ), "Manual" ),
                new KeyValuePair<IParameterDescriptor, string>( Parameter( sid, "Pump Name" ), "Pump 1" ),
                new KeyValuePair<IParameterDescriptor, string>( Parameter( sid, "Flow Rate" ), "12.5" ),
                new KeyValuePair<IParameterDescriptor, string>( Parameter( sid, "Running" ), "true" ),
                new KeyValuePair<IParameterDescriptor, string>( Parameter( sid, "Status" ), "45" ),
                new KeyValuePair<IParameterDescriptor, string>( Parameter( sid, "Gain" ), "-1.25" ),
                new KeyValuePair<IParameterDescriptor, string>( Parameter( sid, "Last Service" ), "1714566600 250" ),
                new KeyValuePair<IParameterDescriptor, string>( (ParameterDescriptor)sid.ArrayDescriptors[new ParameterName( "Zone Temperatures" )], "215 -30 400" ),
                new KeyValuePair<IParameterDescriptor, string>( sid.StructureParameterDescriptors[new ParameterName( "Alarm Limits" )], "-10 80" ),
            };
            foreach( var pair in values )
            {
                // A structure descriptor keeps its type in DataType and is not a
                // ParameterDescriptor, so it is checked first; every other key is cast.
                IDataTypeDescriptor type = pair.Key is StructureParameterDescriptor structure ? structure.DataType : ( (ParameterDescriptor)pair.Key ).DataTypeDescriptor;
                TextValue value = type.CreateValue( pair.Value );
                // The false flag means most significant byte first, matching the left column of
                // the section header.
                byte[] msbFirst = ToDevice( type, value, false );
                byte[] lsbFirst = ToDevice( type, value, true );
                Console.WriteLine( "{0,-18} {1,-14} -> {2} | {3} -> {4} | {5}", pair.Key.Name, pair.Value, Hex( msbFirst ), Hex( lsbFirst ),
                                   FromDevice( type, msbFirst, false ), FromDevice( type, lsbFirst, true ) );
            }

            var status = Parameter( sid, "Status" );
            // The cast assumes Status is a bit-field type. 45 is binary 101101, and each field's
            // descriptor extracts its own value from that one number.
            Console.WriteLine( "Status 45 as bit fields: {0}", string.Join( ", ", ( (BitFieldsDescriptor)status.DataTypeDescriptor ).GetFields().Select(
                                   f => f.Name + "=" + f.DataTypeDescriptor.ExtractFieldValue( new TextValue( "45" ) ) ) ) );
            var zones = (ParameterDescriptor)sid.ArrayDescriptors[new ParameterName( "Zone Temperatures" )];
            var zoneArray = (ArrayDescriptor)zones.DataTypeDescriptor;
            // The same array descriptor converts three device values to user units and one user
            // value back to the device form; the separator is a null format and the invariant
            // culture.
            Console.WriteLine( "Zone Temperatures device 215 -30 400 in {0}: {1}; user 22.5 back to device: {2}", zones.Units,
                               zoneArray.DeviceToUser( TextValue.FromSpaceDelimited( "215 -30 400" ), null, Invariant ),
                               zoneArray.UserToDevice( new TextValue( "22.5" ) ) );
            var pressure = Parameter( sid, "Pressure" );
            // Placeholder {1} appears twice, so the pressure units print after both values. The
            // inverse evaluation is given the data type of Pressure Raw as its target.
            Console.WriteLine( "Pressure Raw 250 is Pressure {0} {1}; Pressure 4.2 {1} is Pressure Raw {2}",
                               pressure.ExpressionDescriptor.Evaluate( new TextValue( "250" ), null, Invariant ), pressure.Units,
                               pressure.ExpressionDescriptor.InverseEvaluate( new TextValue( "4.2" ), Invariant, Parameter( sid, "Pressure Raw" ).DataTypeDescriptor ) );
        }

        /// <summary>
        /// Each entry is split at its only '=' into a parameter name and the text to test. The
        /// range check runs only when the text parses, because &amp;&amp; stops at the first false;
        /// a missing minimum or maximum counts as no bound on that side.
        /// </summary>
        private static void ValidateInput( SidDocument sid )
        {
            Section( "Text input" );
            foreach( var input in new[] { "Speed Setpoint=2400", "Speed Setpoint=4000", "Speed Setpoint=12a", "Temperature Offset=-", "Operating Mode=Auto",
                                          "Operating Mode=Fast", "Pump Name=Main pump", "Pump Name=Main pump no. 7", "Flow Rate=1.5e3", "Running=maybe" } )
            {
                string[] parts = input.Split( '=' );
                ParameterDescriptor p = Parameter( sid, parts[0] );
                var text = new TextValue( parts[1] );
                bool parses = p.CanParse( text );
                bool inRange = parses && ( p.Minimum == null || p.DataTypeDescriptor.Compare( text, p.Minimum.ConstantValue ) >= 0 )
                                      && ( p.Maximum == null || p.DataTypeDescriptor.Compare( text, p.Maximum.ConstantValue ) <= 0 );
                Console.WriteLine( "{0,-18} \"{1}\": parses {2}, partial input valid {3}, in range {4}", p.Name, parts[1], parses, p.IsPartialInputValid( text ), inRange );
            }
            var speed = (INumericDescriptor)Parameter( sid, "Speed Setpoint" ).DataTypeDescriptor;
            var flow = (INumericDescriptor)Parameter( sid, "Flow Rate" ).DataTypeDescriptor;
            // The cast to INumericDescriptor assumes both parameters are numeric. Each step uses
            // the type's own MaximumPercentageChange, and stepping from 1500 and from 7 shows the
            // result for a large and a small start value.
            Console.WriteLine( "Speed Setpoint 1500: format N0 de-DE \"{0}\", step up {1}, step down {2}; 7: step up {3}", speed.Format( new TextValue( "1500" ), "N0", new CultureInfo( "de-DE" ) ),
                               speed.Increment( new TextValue( "1500" ), null, Invariant, speed.MaximumPercentageChange ),
                               speed.Decrement( new TextValue( "1500" ), null, Invariant, speed.MaximumPercentageChange ),
                               speed.Increment( new TextValue( "7" ), null, Invariant, speed.MaximumPercentageChange ) );
            Console.WriteLine( "Flow Rate 12.5: format F2 \"{0}\", step up {1}", flow.Format( new TextValue( "12.5" ), "F2", Invariant ),
                               flow.Increment( new TextValue( "12.5" ), "G6", Invariant, flow.MaximumPercentageChange ) );
            // Only an ArgumentException from CreateValue is caught, and the text is printed with
            // the string's write constraint; if no exception is thrown, this step prints nothing.
            try
            {
                Parameter( sid, "Pump Name" ).DataTypeDescriptor.CreateValue( "Main pump no. 7" );
            }
            catch( ArgumentException e )
            {
                Console.WriteLine( "Pump Name \"Main pump no. 7\": {0} ({1})", e.Message, ( (StringDescriptor)Parameter( sid, "Pump Name" ).DataTypeDescriptor ).WriteConstraintAsString() );
            }
        }

        /// <summary>
        /// Edits the raw XML and then compares the original document with the edited one. Running
        /// is taken out and a clone of it goes back in under a new name with handle 11, so one
        /// parameter is removed and one added. Speed Setpoint then gets a new maximum and security
        /// level, and the differences are reported through PrintingDifferences.
        /// </summary>
        private static void CompareWithEditedCopy( SidDocument sid, byte[] plain )
        {
            Section( "Compare with an edited copy" );
            var xml = new XmlDocument();
            xml.Load( new MemoryStream( plain ) );
            XmlNode root = xml.DocumentElement;
            // The XPath is relative to the root, so only DataItem elements that are direct
            // children of the root match; a name that is not found returns null.
            XmlNode running = root.SelectSingleNode( "DataItem[@Name='Running']" );
            root.RemoveChild( running );
            // XmlNode.Clone copies the whole subtree. The removed node can still be cloned because
            // it is only detached, not destroyed.
            var added = (XmlElement)running.Clone();
            added.SetAttribute( "Name", "Outlet Valve Open" );
            added.SetAttribute( "Handle", "11" );
            root.AppendChild( added );
            root.SelectSingleNode( "DataItem[@Name='Speed Setpoint']/Maximum" ).InnerText = "3000";
            root.SelectSingleNode( "DataItem[@Name='Speed Setpoint']/Security" ).Attributes["Level"].Value = "1";
            Console.WriteLine( "Edits: removed Running, added Outlet Valve Open, Speed Setpoint maximum 3000 and write level 1" );
            var edited = new MemoryStream();
            xml.Save( edited );
            // Save leaves the stream positioned at its end, so it is rewound; otherwise the new
            // SidDocument would read from the end of the data.
            edited.Position = 0;
            sid.Compare( new SidDocument( edited ), new PrintingDifferences() );
        }

        private static void RoundTripThroughJson( SidDocument sid )
        {
            Section( "Descriptor through JSON" );
            // TypeNameHandling.Auto writes a $type entry wherever the runtime type differs from
            // the declared type, so the exact data type descriptor can be rebuilt on
            // deserialisation.
            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
            foreach( string name in new[] { "Operating Mode", "Pump Name" } )
            {
                ParameterDescriptor original = Parameter( sid, name );
                string json = JsonConvert.SerializeObject( original, settings );
                var copy = JsonConvert.DeserializeObject<ParameterDescriptor>( json, settings );
                Console.WriteLine( "{0}: {1} bytes of JSON, copy equals original: {2}", name, json.Length, copy.Equals( original ) );
                // Only the Operating Mode JSON is printed; for Pump Name only the length and the
                // equality result appear.
                if( name == "Operating Mode" )
                {
                    Console.WriteLine( json );
                }
            }
        }

        private static void WriteXmlFragment( SidDocument sid )
        {
            Section( "CommunicationProperties back to XML" );
            // Built with all three values set, to print next to the properties read from the file.
            var all = new CommunicationProperties( 42u, 7u, 0x2000u );
            foreach( CommunicationProperties properties in new[] { Parameter( sid, "Speed Setpoint" ).CommunicationProperties, all } )
            {
                var text = new StringWriter();
                // Disposing the writer flushes it into the StringWriter, so the text is printed
                // only after the using block ends.
                using( var writer = new XmlTextWriter( text ) )
                {
                    properties.Write( writer );
                }
                Console.WriteLine( text );
            }
            var fragment = new XmlDocument();
            XmlElement item = fragment.CreateElement( "DataItem" );
            // The element is created in a new empty document, and its OuterXml shows what
            // InsertIntoSid added to it.
            all.InsertIntoSid( fragment, item );
            Console.WriteLine( item.OuterXml );
        }

        private sealed class PrintingDifferences : ISidDifferencesCallback
        {
            public void ParameterRemoved( IParameterDescriptor otherParameterDescriptor )
            {
                Console.WriteLine( "removed: {0}", otherParameterDescriptor.Name );
            }

            public void ParameterAdded( IParameterDescriptor referenceParameterDescriptor )
            {
                Console.WriteLine( "added:   {0}", referenceParameterDescriptor.Name );
            }

            public void ParameterChanged( IParameterDescriptor referenceParameterDescriptor, IParameterDescriptor otherParameterDescriptor, IEnumerable<ParameterDifferenceType> differences )
            {
                // string.Join calls ToString on each difference, so the enum member names are
                // printed.
                Console.WriteLine( "changed: {0} ({1})", referenceParameterDescriptor.Name, string.Join( ", ", differences ) );
            }
        }

        private static byte[] ToDevice( IDataTypeDescriptor type, TextValue value, bool leastSignificantByteFirst )
        {
            // The buffer is exactly ByteCount long. A MemoryStream made over an existing array
            // cannot grow, so a write past that length throws instead of extending the buffer.
            var bytes = new byte[type.ByteCount];
            var stream = new MemoryDataStream( bytes, true, leastSignificantByteFirst );
            // An array value is written one element at a time in order; any other value is written
            // once.
            foreach( TextValue part in type is ArrayDescriptor ? value.Elements : new[] { value } )
            {
                type.WriteValueToStream( part, stream );
            }
            // The stream wrote straight into bytes, so the buffer itself is the result.
            return bytes;
        }

        private static TextValue FromDevice( IDataTypeDescriptor type, byte[] bytes, bool leastSignificantByteFirst )
        {
            var stream = new MemoryDataStream( bytes, false, leastSignificantByteFirst );
            // An array reads Size values from the same stream in order, and any other type reads
            // one value; ToArray forces the reads to run immediately.
            int count = type is ArrayDescriptor array ? array.Size : 1;
            return new TextValue( Enumerable.Range( 0, count ).Select( i => type.ReadValueFromStream( stream ) ).ToArray() );
        }

        private static ParameterDescriptor Parameter( SidDocument sid, string name )
        {
            // The cast assumes the named entry is a plain ParameterDescriptor.
            return (ParameterDescriptor)sid.ParameterDescriptors[new ParameterName( name )];
        }

        private static IEnumerable<T> Sorted<T>( ICollection values )
        {
            // Cast<T> throws during enumeration if any element is not a T. Ordinal comparison
            // sorts by character code, so "Z" comes before "a".
            return values.Cast<T>().OrderBy( v => v.ToString(), StringComparer.Ordinal );
        }

        private static string TypeName( IDataTypeDescriptor type )
        {
            // Strings carry their maximum size and enumerations their size; any type without its
            // own label falls back to its ToString text.
            return type is StringDescriptor s ? "String" + s.MaxSize : type is EnumeratedIntegerDescriptor e ? "Enum" + e.Size
                 : type is FixedRealDescriptor ? "Fixed16" : type is WgTimeDescriptor ? "WgTime" : type.ToString();
        }

        private static byte[] Gzip( byte[] data )
        {
            var compressed = new MemoryStream();
            // Disposing the GZipStream writes the final compressed block. It also closes the
            // MemoryStream, but ToArray still works on a closed MemoryStream.
            using( var gzip = new GZipStream( compressed, CompressionMode.Compress ) )
            {
                gzip.Write( data, 0, data.Length );
            }
            return compressed.ToArray();
        }

        private static string Hex( byte[] bytes )
        {
            // Gives space-separated hex, such as "0A FF" for { 0x0A, 0xFF }.
            return BitConverter.ToString( bytes ).Replace( '-', ' ' );
        }

        private static void Section( string title )
        {
            // An empty line comes before each "== title" header, so the sections stand apart in
            // the output.
            Console.WriteLine();
            Console.WriteLine( "== " + title );
        }
    }
}
