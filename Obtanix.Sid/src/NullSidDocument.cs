/*
 * Implements ISidDocument for an application known only by its identifier. Every member returns a
 * fixed answer: empty collections, false or null, or a fixed settings policy. The identifier's
 * text serves as both the specification and the application description. Collection properties
 * build a new empty instance on each read, so anything a caller adds to one is not seen by the
 * next reader.
 */
using System.Collections;
using System.Collections.Generic;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Sid
{
    public partial class NullSidDocument : ISidDocument
    {
        /// <summary>
        /// The only state held; every identifier-based member derives from it.
        /// </summary>
        private readonly ApplicationIdentifier _applicationId;

        public NullSidDocument(ApplicationIdentifier applicationId)
        {
            _applicationId = applicationId;
        }

        /// <summary>
        /// Empty because the instance holds nothing that needs releasing.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Returns the same text as ApplicationDescription, since both come from the identifier's
        /// ToString.
        /// </summary>
        public string Specification => _applicationId.ToString();

        public ApplicationIdentifier Identifier => _applicationId;

        /// <summary>
        /// Null signals that no address is known for the identifier.
        /// </summary>
        public uint? IdentifierAddress => null;

        public string ApplicationDescription => _applicationId.ToString();

        public NonVolatileProtocolType NonVolatileProtocol => NonVolatileProtocolType.None;

        /// <summary>
        /// A new default configuration is created on every read rather than shared.
        /// </summary>
        public XcpApplicationProtocolConfiguration XcpApplicationProtocolConfiguration => new XcpApplicationProtocolConfiguration();

        /// <summary>
        /// Both protocols report no security, matching the null SecurityDescriptor below.
        /// </summary>
        public bool SupportsServlinkSecurity => false;

        public bool SupportsXcpSecurity => false;

        public bool SupportsGroups => false;

        /// <summary>
        /// A fresh empty Hashtable is returned per read, here and for the other descriptor tables.
        /// </summary>
        public IDictionary ParameterDescriptors => new Hashtable();

        public IDictionary LookupTableDescriptors => new Hashtable();

        public IDictionary ArrayDescriptors => new Hashtable();

        public IDictionary FunctionDescriptors => new Hashtable();

        public IDictionary EventStatusDescriptors => new Hashtable();

        public IDictionary BitVectorEventDescriptors => new Hashtable();

        public IDictionary LogicManagerDescriptors => new Hashtable();

        public IDictionary EnumerationDescriptors => new Hashtable();

        public Dictionary<ParameterName, StructureParameterDescriptor> StructureParameterDescriptors => new Dictionary<ParameterName, StructureParameterDescriptor>();

        public IEnumerable<IParameterDescriptor> Settings => new List<IParameterDescriptor>();

        public bool StrictSpecificationCompatibility => false;

        /// <summary>
        /// The settings policy is fixed: group combinations allowed, strict conversion enforced,
        /// partial creation refused and creation from default values refused.
        /// </summary>
        public bool AllowSettingsGroupCombinations => true;

        public bool EnforceStrictSettingsConversion => true;

        public PartialSettingsAllowed AllowPartialSettingsCreation => PartialSettingsAllowed.No;

        public bool AllowSettingsCreationFromDefaultValues => false;

        /// <summary>
        /// No commands, functions or security descriptor exist, so these return null and callers
        /// must check before use.
        /// </summary>
        public FunctionCommandDescriptor LockIOCommand => null;

        public FunctionCommandDescriptor SaveValuesCommand => null;

        public SecurityDescriptor SecurityDescriptor => null;

        public IDictionary GroupDescriptors => new Hashtable();

        public IFunctionDescriptor NonVolatileGroupSaveFunction => null;

        public FunctionDescriptor NonVolatileGroupPrepareFunction => null;

        /// <summary>
        /// An empty array rather than null, so callers can enumerate it directly.
        /// </summary>
        public uint[] NonVolatileGroupIds => new uint[0];

        /// <summary>
        /// Multi-byte values are treated as most significant byte first.
        /// </summary>
        public bool IsMostSignificantByteFirst => true;
    }
}
