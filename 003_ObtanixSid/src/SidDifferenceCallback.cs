using System.Collections.Generic;
using System.Linq;

namespace Obtanix.Sid
{
    internal partial class SidDifferenceCallback : ISidDifferencesCallback
    {
        public IEnumerable<ParameterDifferenceType> Differences => _differences.Distinct().AsEnumerable();

        public void ParameterChanged(IParameterDescriptor referenceParameterDescriptor, IParameterDescriptor otherParameterDescriptor, IEnumerable<ParameterDifferenceType> differences)
        {
            _differences.AddRange(differences);
        }

        private List<ParameterDifferenceType> _differences = new List<ParameterDifferenceType>();
    }
}
