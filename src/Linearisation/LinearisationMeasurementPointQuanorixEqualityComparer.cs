/*
 * Matches measurement points only on exact QuanorixPosition equality and hashes that same value,
 * so identical encoder readings count as duplicates.
 */
using System.Collections.Generic;

namespace Quanorix.API.Linearisation
{
    public class LinearisationMeasurementPointQuanorixEqualityComparer : IEqualityComparer<LinearisationMeasurementPoint>
    {
        public bool Equals(LinearisationMeasurementPoint x, LinearisationMeasurementPoint y)
        {
            return x.QuanorixPosition == y.QuanorixPosition;
        }

        public int GetHashCode(LinearisationMeasurementPoint obj)
        {
            return obj.QuanorixPosition.GetHashCode();
        }
    }
}
