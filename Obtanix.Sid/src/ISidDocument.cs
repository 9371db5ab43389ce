/*
 * Read-only view of one loaded SID document: application identity and description, descriptor
 * collections for parameters, tables, arrays, groups, functions, events and structures, security
 * support, non-volatile storage settings, and flags that govern how settings may be created,
 * combined and converted. It extends IDisposable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Sid
{
  public interface ISidDocument : IDisposable
  {
    #region Danger Zone - TAKE EXTREME CAUTION WHEN ADDING THIS API
    string Specification              { get; }
    ApplicationIdentifier Identifier  { get; }
    #endregion

    #region Non-Danger Zone
    /// <summary>
    /// Nullable, so it can be null when no identifier address is set.
    /// </summary>
    uint? IdentifierAddress { get;  }
    string ApplicationDescription { get; }
    NonVolatileProtocolType NonVolatileProtocol { get; }
    /// <summary>
    /// These collections are untyped IDictionary, so each implementation fixes their key and value
    /// types; only StructureParameterDescriptors is typed, keyed by ParameterName.
    /// </summary>
    IDictionary ParameterDescriptors { get; }
    IDictionary LookupTableDescriptors { get; }
    IDictionary ArrayDescriptors { get; }
    IEnumerable<IParameterDescriptor> Settings { get; }
    SecurityDescriptor SecurityDescriptor { get; }
    bool SupportsServlinkSecurity { get; }
    bool SupportsXcpSecurity { get; }
    IDictionary GroupDescriptors { get; }
    bool SupportsGroups { get; }
    IDictionary FunctionDescriptors { get; }
    IDictionary EventStatusDescriptors { get; }
    IDictionary BitVectorEventDescriptors { get; }
    IDictionary LogicManagerDescriptors { get; }

    Dictionary<ParameterName, StructureParameterDescriptor> StructureParameterDescriptors { get; }

    IFunctionDescriptor NonVolatileGroupSaveFunction { get; }
    FunctionDescriptor NonVolatileGroupPrepareFunction { get; }
    bool StrictSpecificationCompatibility { get; }
    PartialSettingsAllowed AllowPartialSettingsCreation { get; }
    bool AllowSettingsGroupCombinations { get; }
    bool EnforceStrictSettingsConversion { get; }
    bool AllowSettingsCreationFromDefaultValues { get; }
    uint[] NonVolatileGroupIds { get; }
    bool IsMostSignificantByteFirst { get; }
    XcpApplicationProtocolConfiguration XcpApplicationProtocolConfiguration { get; }

    FunctionCommandDescriptor LockIOCommand { get; }

    FunctionCommandDescriptor SaveValuesCommand { get; }

    #endregion
  }
}
