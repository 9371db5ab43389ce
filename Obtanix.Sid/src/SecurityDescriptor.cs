/*
 * Builds the Servlink and XCP authentication settings a SID file requires from one XML security
 * element. The constructor dispatches on the element's name. A combined SecurityProtocols element
 * is walked child by child, while each single-protocol element name sets one authentication type
 * directly. Parsing fills SecurityLevels, the two authentication types and the DataAccess
 * descriptor. It also passes seed-key library elements to the XCP configuration object supplied by
 * the caller. Child order matters, because a Password entry checks SecurityLevels that must
 * already have been parsed from an earlier Authorization element.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using Obtanix.Sid.Descriptors;

#pragma warning disable 1591

namespace Obtanix.Sid
{
    public class SecurityDescriptor
    {
        /// <summary>
        /// Servlink uses None, DataAccess, Password or Accounts; XCP uses only None or SeedKey.
        /// </summary>
        public enum AuthenticationTypes
        {
            None,
            DataAccess,
            Password,
            Accounts,
            SeedKey,
        }

        /// <summary>
        /// The command level list is stored as given, possibly null, and CommandSecurityLevels
        /// entries are appended to that same list. nullTerminateMaxLengthStrings reaches the
        /// DataAccess descriptor, except under a Servlink child, which passes true.
        /// </summary>
        public SecurityDescriptor(
            int schemaVersion,
            XmlNode securityNode, 
            string sidDirectory, 
            XcpApplicationProtocolConfiguration xcpApplicationProtocolConfiguration, 
            bool nullTerminateMaxLengthStrings,
            List<CommandSecurityLevelDescriptor> commandSecuirtyLevelDescriptors = null)
        {
            CommandSecurityLevelDescriptors = commandSecuirtyLevelDescriptors;
            // XcpAuthenticationType is not assigned here, so it keeps the enum default None, the
            // member with value 0.
            ServlinkAuthenticationType = AuthenticationTypes.None;

            // Names are compared with case-sensitive ordinal equality. An element with any other
            // name leaves both types None and raises no error.
            if (securityNode.Name.Equals("SecurityProtocols"))
            {
                ParseSecurityProtocolNode(schemaVersion, securityNode, sidDirectory, xcpApplicationProtocolConfiguration, nullTerminateMaxLengthStrings);
            }
            else if (securityNode.Name.Equals("SecurityProtocol") || securityNode.Name.Equals("SecurityProtocol-ServlinkMsg"))
            {
                // These elements carry their Level children directly and imply password
                // authentication.
                ParseLevels(securityNode);
                ServlinkAuthenticationType = AuthenticationTypes.Password;
            }
            else if (securityNode.Name.Equals("SecurityProtocol-ServlinkDA"))
            {
                ServlinkDASecurityDescriptor = new ServlinkDASecurityDescriptor(schemaVersion, securityNode, nullTerminateMaxLengthStrings);
                ServlinkAuthenticationType = AuthenticationTypes.DataAccess;
            }
            else if (securityNode.Name.Equals("SecurityProtocol-AccountBased"))
            {
                ServlinkAuthenticationType = AuthenticationTypes.Accounts;
            }
            else if (securityNode.Name.Equals("SecurityProtocol-Seed-Key"))
            {
                // A seed-key element configures only XCP; Servlink stays None.
                XcpAuthenticationType = AuthenticationTypes.SeedKey;
                xcpApplicationProtocolConfiguration.ParseSeedKeyDll(securityNode, sidDirectory);
            }
        }

        public AuthenticationTypes ServlinkAuthenticationType { get; private set; }
        public AuthenticationTypes XcpAuthenticationType { get; private set; }
        public ServlinkDASecurityDescriptor ServlinkDASecurityDescriptor { get; private set; }
        public SecurityLevelDescriptor[] SecurityLevels { get; private set; }
        public List<CommandSecurityLevelDescriptor> CommandSecurityLevelDescriptors { get; private set; }
        /// <summary>
        /// Both Supports flags are derived from the parsed types, not stored separately.
        /// </summary>
        public bool SupportsServlinkSecurity => ServlinkAuthenticationType != AuthenticationTypes.None;
        public bool SupportsXcpSecurity => XcpAuthenticationType != AuthenticationTypes.None;

        private void ParseSecurityProtocolNode(
            int schemaVersion,
            XmlNode securityProtocolsNode, 
            string sidDirectory, 
            XcpApplicationProtocolConfiguration xcpApplicationProtocolConfiguration, 
            bool nullTerminateMaxLengthStrings)
        {
            // Children run in document order, so a later Servlink or Authentication child
            // overwrites a type set by an earlier one.
            foreach (XmlNode subNode in securityProtocolsNode.ChildNodes)
            {
                switch (subNode.Name)
                {
                    case "Authorization":
                        ParseAuthorization(subNode);
                        break;
                    case "Servlink":
                        ParseServlinkSecurity(subNode, schemaVersion);
                        break;
                    case "XCP":
                        xcpApplicationProtocolConfiguration.ParseSeedKeyDll(subNode, sidDirectory);
                        XcpAuthenticationType = AuthenticationTypes.SeedKey;
                        break;
                    case "Authentication":
                        ParseAuthenticationNode(subNode, schemaVersion, xcpApplicationProtocolConfiguration, sidDirectory, nullTerminateMaxLengthStrings);
                        break;
                    // Unknown children are traced and skipped rather than rejected.
                    default:
                        Trace.WriteLine("Unexpected node (" + subNode.Name + ") in Security Protocol definition in SID file.", "SID Parser");
                        break;
                }
            }

            // The element is valid only if some Servlink type was set or the XCP configuration
            // reports a security DLL name. For example, an element holding only Authorization
            // Levels throws here.
            if ((ServlinkAuthenticationType == AuthenticationTypes.None) && 
                (!xcpApplicationProtocolConfiguration.ContainsSecurityDllName))
            {
                throw new FormatException("Invalid SecurityProtocols definition.");
            }
        }

        /// <summary>
        /// Only the first Levels child is used, and the method returns right after parsing it.
        /// Nodes before it are traced, and a missing Levels child throws.
        /// </summary>
        private void ParseAuthorization(XmlNode authorizationNode)
        {
            foreach (XmlNode subNode in authorizationNode.ChildNodes)
            {
                if (subNode.Name.Equals("Levels"))
                {
                    ParseLevels(subNode);
                    return;
                }

                Trace.WriteLine("Unexpected node (" + subNode.Name + ") in Security Protocol definition in SID file.", "SID Parser");
            }

            throw new FormatException("Invalid SecurityProtocols Authorization definition.");
        }

        /// <summary>
        /// Replaces SecurityLevels with the Level children in document order. Non-Level nodes,
        /// including comments, are traced. A Levels element without any Level yields an empty
        /// array, which ValidateSecurityLevels rejects.
        /// </summary>
        private void ParseLevels(XmlNode multiLevelNode)
        {
            var levelList = new List<SecurityLevelDescriptor>();
            foreach (XmlNode node in multiLevelNode.ChildNodes)
            {
                if (node.Name.Equals("Level"))
                {
                    levelList.Add(ParseLevelDescriptor(node));
                }
                else
                {
                    Trace.WriteLine("Unexpected node (" + node.Name + ") in Security Protocol definition in SID file.", "SID Parser");
                }
            }

            SecurityLevels = levelList.ToArray();
        }

        /// <summary>
        /// Missing Name or Number is only traced, and the descriptor is still built with a null
        /// name or number 0. XmlConvert.ToInt32 throws on non-integer text or on values outside the
        /// int range.
        /// </summary>
        private SecurityLevelDescriptor ParseLevelDescriptor(XmlNode levelNode)
        {
            string name = null;
            var number = 0;
            var levelNumberDefined = false;

            foreach (XmlNode node in levelNode.Attributes)
            {
                if (node.Name.Equals("Name"))
                {
                    name = node.Value;
                }
                else if (node.Name.Equals("Number"))
                {
                    number = XmlConvert.ToInt32(node.Value);
                    levelNumberDefined = true;
                }
                else
                {
                    Trace.WriteLine("Unexpected attribute (" + node.Name + ") in Security Protocol Level definition in SID file.", "SID Parser");
                }
            }

            if ((name == null) || (!levelNumberDefined))
            {
                Trace.WriteLine($"Missing Security Protocol Level attribute(s) in Security Protocol element in SID file.", "SID Parser");
            }
            return new SecurityLevelDescriptor(number, name);
        }

        /// <summary>
        /// The first Accounts, DataAccess or Password child decides the type and ends the scan.
        /// CommandSecurityLevels children are appended and the scan continues. For example,
        /// CommandSecurityLevels followed by Password appends the levels and then validates the
        /// password levels. Reaching the end without a deciding child throws.
        /// </summary>
        private void ParseServlinkSecurity(XmlNode servlinkSecurityNode, int schemaVersion)
        {
            foreach (XmlNode subNode in servlinkSecurityNode.ChildNodes)
            {
                if (subNode.Name.Equals("Accounts"))
                {
                    ServlinkAuthenticationType = AuthenticationTypes.Accounts;
                    return;
                }

                if (subNode.Name.Equals("DataAccess"))
                {
                    // Null termination is always on here, whatever the constructor received.
                    ServlinkDASecurityDescriptor = new ServlinkDASecurityDescriptor(schemaVersion, subNode, true);
                    ServlinkAuthenticationType = AuthenticationTypes.DataAccess;
                    return;
                }

                if (subNode.Name.Equals("Password"))
                {
                    // This needs levels parsed earlier, from an Authorization element that
                    // precedes this Servlink element.
                    ValidateSecurityLevels();
                    ServlinkAuthenticationType = AuthenticationTypes.Password;
                    return;
                }

                if (subNode.Name.Equals("CommandSecurityLevels"))
                {
                    CommandSecurityLevelDescriptors.AddRange(CommandSecurityLevelDescriptor.ParseCommandSecurityLevels(subNode));
                    continue;
                }
                
                Trace.WriteLine("Unexpected node (" + subNode.Name + ") in Servlink Security Protocol definition in SID file.", "SID Parser");
            }

            throw new FormatException("Invalid Servlink Security Protocol definition.");
        }

        /// <summary>
        /// Rejects both levels that were never parsed (null) and an empty array.
        /// </summary>
        private void ValidateSecurityLevels()
        {
            if ((SecurityLevels == null) || (SecurityLevels.Length < 1))
            {
                throw new FormatException("Missing or invalid security 'Levels' definition.");
            }
        }

        /// <summary>
        /// Each child is handled in order, and a later child of the same protocol overwrites an
        /// earlier one's type.
        /// </summary>
        private void ParseAuthenticationNode(
            XmlNode authenticationNode, 
            int schemaVersion, 
            XcpApplicationProtocolConfiguration xcpApplicationProtocolConfiguration, 
            string sidDirectory, 
            bool nullTerminateMaxLengthStrings)
        {
            foreach (XmlNode subNode in authenticationNode.ChildNodes)
            {
                ParseAuthenticationType(subNode, schemaVersion, xcpApplicationProtocolConfiguration, sidDirectory, nullTerminateMaxLengthStrings);
            }
        }

        private void ParseAuthenticationType(
            XmlNode authenticationTypeNode, 
            int schemaVersion,
            XcpApplicationProtocolConfiguration xcpApplicationProtocolConfiguration, 
            string sidDirectory, 
            bool nullTerminateMaxLengthStrings)
        {
            // Unlike the other parsers, which only trace unknown nodes, this one throws on any
            // unrecognized name.
            switch (authenticationTypeNode.Name)
            {
                case "Accounts":
                    ServlinkAuthenticationType = AuthenticationTypes.Accounts;
                    return;
                
                case "Password":
                    ValidateSecurityLevels();
                    ServlinkAuthenticationType = AuthenticationTypes.Password;
                    return;
                
                case "DataAccess":
                    ServlinkDASecurityDescriptor = new ServlinkDASecurityDescriptor(schemaVersion, authenticationTypeNode, nullTerminateMaxLengthStrings);
                    ServlinkAuthenticationType = AuthenticationTypes.DataAccess;
                    return;

                // Passes the element and the SID directory to the XCP configuration to load the
                // seed-key library, and marks XCP as seed-key.
                case "KeyLibrary":
                    xcpApplicationProtocolConfiguration.ParseSeedKeyDll(authenticationTypeNode, sidDirectory);
                    XcpAuthenticationType = AuthenticationTypes.SeedKey;
                    return;

                default:
                    throw new FormatException($"Unexpected authentication type {authenticationTypeNode.Name} in SID file.");
            }
        }
    }
}
