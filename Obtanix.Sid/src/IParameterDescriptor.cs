using Obtanix.Sid.Descriptors;

namespace Obtanix.Sid
{
  public interface IParameterDescriptor
  {
    ParameterName Name { get; }

    /// <summary>
    /// Gets a value indicating whether the parameter supports
    /// text search.
    /// </summary>
    /// <value>
    /// 	<c>true</c> if the parameter supports text search; otherwise, <c>false</c>.
    /// </value>
    bool SupportsTextSearch { get; }

    /// <summary>
    /// Gets a value indicating whether this parameter is hidden.
    /// </summary>
    bool IsHidden { get; }
  }
}
