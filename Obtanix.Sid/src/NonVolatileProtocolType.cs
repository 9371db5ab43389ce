/*
 * Non-volatile storage protocols; numbering starts at 1, so zero is no member.
 */
namespace Obtanix.Sid
{
  public enum NonVolatileProtocolType
  {
    NonVolatileGroup = 1,
    ServlinkSaveValues,
    None,
    LegacyNonVolatileGroup1,
    LegacyNonVolatileGroup2,
    LegacyNonVolatileGroup3
  }
}
