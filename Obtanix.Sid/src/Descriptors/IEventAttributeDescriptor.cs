/*
 * Serializable description of an event attribute: name, description and data type.
 */
using System.Runtime.Serialization;

namespace Obtanix.Sid.Descriptors
{
  public interface IEventAttributeDescriptor : ISerializable
  {
    string Name { get; }
    string Description { get; }
    IDataTypeDescriptor DataTypeDescriptor { get; }
  }
}
