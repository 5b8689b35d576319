using csem.DataBinding;
using System.Collections.Concurrent;
using System.Linq;

namespace Quanorix.API.Linearisation
{
    /// <summary>
    /// Used to collect all interpolated measurement points which belong to a common position.
    /// </summary>
    public class LinearizationCluster : NotifyPropertyChanged
    {
        #region Members

        private int _index;
        private double _quanorixPos;
        private double _refPos;
        private double _refAbsPos;
        private double _nonLin;
        #endregion

        #region Properties
        public int TrackIndex { get; set; }
        /// <summary>
        /// Index of measurement cluster.
        /// </summary>
        public int Index
        {
            get
            {
                return _index;
            }
            set
            {
                ChangeProperty(ref _index, value);
            }
        }

        /// <summary>
        /// Every cluster is averaged around a basic result position. This is called the QuanorixPosition.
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
        /// Averages all reference positions corresponding to the <see cref="QuanorixPosition"/>.
        /// </summary>
        public double ReferencePosition
        {
            get
            {
                return _refPos;
            }
            set
            {
                ChangeProperty(ref _refPos, value);
            }
        }
		/// <summary>
		/// Averages all reference positions corresponding to the <see cref="QuanorixPosition"/> but stores it as a true absolut position and not reletive position (0-P)
		/// </summary>
		public double ReferenceAbsPosition
		{
			get
			{
				return _refAbsPos;
			}
			set
			{
				ChangeProperty(ref _refAbsPos, value);
			}
		}

		/// <summary>
		/// A null point counts as 0 here, which can pull the min or max toward zero. An empty bag
		/// makes Max and Min throw.
		/// </summary>
		public double ReferencePositionMax { get { return Points.Select(p => p?.ReferencePosition ?? 0).Max(); } }
		public double ReferencePositionMin { get { return Points.Select(p => p?.ReferencePosition ?? 0).Min(); } }


		/// <summary>
		/// Averages all non-linearities corresponding to the <see cref="QuanorixPosition"/>.
		/// </summary>
		public double NonLinearity
        {
            get	{ return _nonLin;}
            set	{ ChangeProperty(ref _nonLin, value);}
        }

		/// <summary>
		/// Unlike the reference min and max, these do not guard null points, and an empty bag
		/// throws.
		/// </summary>
		public double NonLinearityMin { get { return Points.Select(p => p.NonLinearity).Min(); } }
		public double NonLinearityMax { get { return Points.Select(p => p.NonLinearity).Max(); } }


		/// <summary>
		/// All measurement points corresponding to the same <see cref="QuanorixPosition"/>.
		/// </summary>
		internal ConcurrentBag<LinearisationMeasurementPoint> Points { get; private set; } = new ConcurrentBag<LinearisationMeasurementPoint>();
        #endregion

        #region Constructor
        public LinearizationCluster(double quanorixPosition)
            : base(null)
        {
            QuanorixPosition = quanorixPosition;
        }

        /// <summary>
        /// Adds a new point and update the average position and non-linearity.
        /// </summary>
        /// <param name="lp"></param>
        public void AddPoint(LinearisationMeasurementPoint lp)
        {
            // Each add recomputes the averages over the whole bag, so the cost grows with the
            // point count. Reading them while another thread adds may see a half-updated set.
            Points.Add(lp);
            ReferencePosition = Points.Select(p => p?.ReferencePosition ?? 0).Average();
			// This is filled from the same relative reference values as ReferencePosition, so both
			// hold the same average.
			ReferenceAbsPosition = Points.Select(p => p?.ReferencePosition ?? 0).Average();
			NonLinearity = Points.Select(p => p?.NonLinearity ?? 0).Average();
        }
        #endregion

        #region object overrides

        /// <summary>
        /// Clusters are equal when their encoder positions match, which is consistent with their
        /// use as dictionary keys.
        /// </summary>
        public override bool Equals(object obj)
        {
            return (obj is LinearizationCluster) && (this.QuanorixPosition == (obj as LinearizationCluster).QuanorixPosition);
        }

        public override int GetHashCode()
        {
            return QuanorixPosition.GetHashCode();
        }
        #endregion
    }
}
