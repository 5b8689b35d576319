using csem.DataBinding;
using System.Linq;

namespace Quanorix.API.Linearisation
{
    /// <summary>
    /// Used to collect a reference position with corresponding interpolated value.
    /// </summary>
    public class LinearisationMeasurementPoint : NotifyPropertyChanged
    {
        #region Members

        private double _refAbsPos;
        private double _quanorixPos;
        #endregion

        #region Properties

        /// <summary>
        /// The reference position expressed in [µm].
        /// </summary>
        public double ReferencePosition
        {
            get
            {
                return _refAbsPos;
            }
            private set
            {
                ChangeProperty(ref _refAbsPos, value);
            }
        }

        /// <summary>
        /// The interpolated position from the encoder in [µm].
        /// </summary>
        public double QuanorixPosition
        {
            get
            {
                return _quanorixPos;
            }
            private set
            {
                ChangeProperty(ref _quanorixPos, value);
            }
        }

        /// <summary>
        /// The non-linear result of the QuanorixPosition versus the ReferencePosition in [µm].
        /// </summary>
        public double NonLinearity
        {
            get
            {
                // Positive when the encoder reads ahead of the reference. It is computed on each
                // read, never stored.
                return QuanorixPosition - ReferencePosition;
            }
        }

        #endregion
        
        #region Constructor
        public LinearisationMeasurementPoint(double refAbsPos, double quanorixPos)
            : base(null)
        {
            ReferencePosition = refAbsPos;
            QuanorixPosition = quanorixPos;
        }

        #endregion

        #region object overrides

        /// <summary>
        /// Equality uses only the encoder position, so two points with different references count
        /// as equal, and the hash code matches this rule.
        /// </summary>
        public override bool Equals(object obj)
        {
            return (obj is LinearisationMeasurementPoint) && (this.QuanorixPosition == (obj as LinearisationMeasurementPoint).QuanorixPosition);
        }

        public override int GetHashCode()
        {
            return QuanorixPosition.GetHashCode();
        }
        #endregion
    }
}
