namespace Obtanix.Sid
{
  public enum PartialSettingsAllowed
  {
    Yes,
    No,
    Undefined, // if the SID specification does not specify this
    Unrestricted,
    Never
  }
}
