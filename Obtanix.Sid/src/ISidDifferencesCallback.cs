/*
 * Receives the outcome of a parameter-by-parameter comparison between a reference SID and another,
 * with each changed parameter listing the aspects that differ.
 */
using System.Collections.Generic;

namespace Obtanix.Sid
{
  public interface ISidDifferencesCallback
  {
    void ParameterRemoved(IParameterDescriptor otherParameterDescriptor);
    void ParameterAdded(IParameterDescriptor referenceParameterDescriptor);
    void ParameterChanged(IParameterDescriptor referenceParameterDescriptor, IParameterDescriptor otherParameterDescriptor, IEnumerable<ParameterDifferenceType> differences);
  }
}
