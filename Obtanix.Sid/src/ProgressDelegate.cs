/*
 * Progress callback given the total entry count and the current count; it returns a bool.
 */
namespace Obtanix.Sid
{
  public delegate bool ProgressDelegate(uint totalEntries, int count);
}
