/*
 * Security protocol choices, numbered from 1, so zero matches no member.
 */
namespace Obtanix.Sid
{
  public enum SecurityProtocolType
  {
    Servlink = 1,
    DeviceAsPasswordDatabase
  }
}
