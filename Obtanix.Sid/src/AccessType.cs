/*
 * Access modes for parameters; the first four take their numbers from the internal legacy enum, so
 * the two cast to each other.
 */
namespace Obtanix.Sid
{
  public enum AccessType
  {
    ReadOnly = LegacyAccessType.ReadOnly,
    ReadWrite = LegacyAccessType.ReadWrite,
    DeviceOnlyWrite = LegacyAccessType.DeviceOnlyWrite,
    ProgramOnlyWrite = LegacyAccessType.HiddenWrite,
    Execute,
    None
  }

  internal enum LegacyAccessType
  {
    ReadOnly,
    ReadWrite,
    DeviceOnlyWrite,
    HiddenWrite,
    HiddenRead,
    DeviceOnlyHiddenWrite
  }
}
