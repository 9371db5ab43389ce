/*
 * Factory that maps a Servlink type id byte to a descriptor, or null.
 */
namespace Obtanix.Sid.Descriptors
{
  public delegate IDataTypeDescriptor DescriptorBuilderDelegate(byte servlinkTypeId);
}
