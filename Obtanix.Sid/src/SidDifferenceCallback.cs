/*
 * Collects the kinds of parameter difference reported through its callbacks. Added and removed
 * parameters are both recorded as DataType. Changed parameters contribute every kind reported, and
 * Differences yields each kind once.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obtanix.Sid
{
    internal partial class SidDifferenceCallback : ISidDifferencesCallback
    {
        /// <summary>
        /// Distinct runs over the live list on each enumeration and keeps first-seen order.
        /// </summary>
        public IEnumerable<ParameterDifferenceType> Differences => _differences.Distinct().AsEnumerable();

        public void ParameterAdded(IParameterDescriptor referenceParameterDescriptor)
        {
            _differences.Add(ParameterDifferenceType.DataType);
        }

        public void ParameterRemoved(IParameterDescriptor otherParameterDescriptor)
        {
            _differences.Add(ParameterDifferenceType.DataType);
        }

        public void ParameterChanged(IParameterDescriptor referenceParameterDescriptor, IParameterDescriptor otherParameterDescriptor, IEnumerable<ParameterDifferenceType> differences)
        {
            _differences.AddRange(differences);
        }

        /// <summary>
        /// Duplicates are kept here; they are removed only when Differences is read.
        /// </summary>
        private List<ParameterDifferenceType> _differences = new List<ParameterDifferenceType>();
    }
}
