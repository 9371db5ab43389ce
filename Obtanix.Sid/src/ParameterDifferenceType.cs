/*
 * Aspects in which two parameter definitions can differ, reported to ParameterChanged.
 */
namespace Obtanix.Sid
{
  public enum ParameterDifferenceType
  {
    AccessType,
    DataType,
    Expression,
    RangeLimit,
    Security,
    Hidden
  }
}
