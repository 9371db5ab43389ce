/*
 * Collects error, warning and information messages for the user, with counts per kind and the
 * errors as one string.
 */
namespace Obtanix.Sid
{
  public interface IUserMessages
  {
    void AddError(string error);
    void AddWarning(string warning);
    void AddInformation(string information);
    bool ContainsMessages { get; }

    int ErrorCount { get; }
    int WarningCount { get; }
    int InformationCount { get; }

    string ErrorsAsString { get; }
  }
}
