/*
 * Keeps per-track linearisation state for the active target and turns collected measurements into
 * a lookup table. Subclasses implement Start and Cancel and pass points to
 * clusterMeasurementPoint, which groups them by encoder position into per-track dictionaries.
 * CalculateLUT fits the eight-harmonic series in FitFun to the cluster non-linearities with
 * LMSolver and stores the fitted parameters for that track. It then refreshes the graph fits and
 * samples the fit, with its offset removed, into LUT angle corrections. NonLinearityPrior and
 * NonLinearityPost give half the peak-to-peak spread of cluster-average errors before and after
 * the stored fit is applied. Result, Fits, MeasurementClusters and Parameters all alias index 0 of
 * the per-track lists.
 */
using csem.DataBinding;
using csem.Log;
using LMDotNet;
using Quanorix.API.Hardware;
using Quanorix.API.Results;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using csem.Events;
namespace Quanorix.API.Linearisation
{
    public abstract class LinearisationBase : NotifyPropertyChanged
    {
        #region Constructor

        public LinearisationBase()
            : base(null)
        {
            Logger = new Logger("Linearisation");
			// The per-track lists are sized once, here, from the active target's track count, so
			// any later trackIndex at or beyond that count throws.
			for (int i = 0; i < EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks.Count; i++)
			{
				AllTracksResult.Add(new LinearisationResult());
				AllTrackFits.Add(new ObservableCollection<Tuple<int, double>>());
				AllTracksMeasurementClusters.Add(new ConcurrentDictionary<double, LinearizationCluster>());
				// Seventeen values match the seventeen parameters FitFun reads. NonLinearityPost
				// treats an average of exactly 1, as this array has, as not yet fitted.
				AllTracksParameters.Add(new double[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 });
			}
        }	
		#endregion

		#region Abstract methods

		/// <summary>
		/// Starts the linearisation procedure.
		/// </summary>
		public abstract void Start();

		/// <summary>
		/// Cancels the linearisation procedure.
		/// </summary>
		public abstract void Cancel();

		#endregion

		#region Configuration

		public enum LinearisationStatus
		{
			IDLE,					// The linearisation is at rest
			INITIALPOSITION,
			STARTING,				// Starting up: do reset, set the measurement mode, (...)
			READY,					// Operational and ready
			ONGOING,				// Measurements are done 
			FINISHING,				// Closing open actions
			DONE,					// Done linearising
			CANCELING,				// Canceling the linearisation
			CANCELED				// The action of linearisation was canceled
		}

        /// <summary>
        /// CalculateLUT reads IndexConnection, Mode and SingleTrackDirection from here to choose
        /// the index offset.
        /// </summary>
        public LinearisationConfiguration Configuration { get; set; } = new LinearisationConfiguration();

        #endregion

        #region Members

        internal Logger Logger;

        private LinearisationStatus _status;
        private double _progress;

        #endregion

        #region Properties

        /// <summary>
        /// Each list holds one entry per track, and the single-track properties below read and
        /// write index 0.
        /// </summary>
        public List<LinearisationResult> AllTracksResult { get; set; } = new List<LinearisationResult>();   // Calculated result of the current linearisation procedure
		public List<ObservableCollection<Tuple<int, double>>> AllTrackFits { get; set; } = new List<ObservableCollection<Tuple<int, double>>>();  // I/E Fit
        public List<ConcurrentDictionary<double, LinearizationCluster>> AllTracksMeasurementClusters { get; private set; } = new List<ConcurrentDictionary<double, LinearizationCluster>>();
        public List<double[]> AllTracksParameters { get; private set; } = new List<double[]>();

		public LinearisationStatus Status
        {
            get
            {
                return _status;
            }
            protected set
            {
                ChangeProperty(ref _status, value);
            }
        }

        /// <summary>
        /// When linearising: progress is progression is linearisation.
        /// </summary>
        public double Progress
        {
            get
            {
                return _progress;
            }
            protected set
            {
                ChangeProperty(ref _progress, value);
            }
        }

        /// <summary>
        /// Per cluster, in position order, averages QuanorixPosition minus ReferencePosition and
        /// returns half the max-min spread. For example, averages of -0.4, 0.1 and 0.6 give (0.6 +
        /// 0.4) / 2 = 0.5. An empty track or cluster throws, because Average, Max and Min throw on
        /// empty double sequences.
        /// </summary>
        public double NonLinearityPrior(int trackIndex = 0)
        {
			List<double> clusterAverage = new List<double>();
			foreach (LinearizationCluster cluster in AllTracksMeasurementClusters[trackIndex].Values.OrderBy((x => x.QuanorixPosition)))
			{
				List<double> InterpolatedErrorValues = new List<double>();
				foreach (LinearisationMeasurementPoint mp in cluster.Points.OrderBy(x => x.ReferencePosition))
				{
					InterpolatedErrorValues.Add(mp.QuanorixPosition - mp.ReferencePosition);
				}
				clusterAverage.Add(InterpolatedErrorValues.Average());
			}
			return (clusterAverage.Max() - clusterAverage.Min()) / 2;
		}

		public double NonLinearityPost(int trackIndex = 0)
        {
			List<double> clusterAverage = new List<double>();
			foreach (LinearizationCluster cluster in AllTracksMeasurementClusters[trackIndex].Values.OrderBy((x => x.QuanorixPosition)))
			{
				List<double> InterpolatedErrorValues = new List<double>();
				foreach (LinearisationMeasurementPoint mp in cluster.Points.OrderBy(x => x.ReferencePosition))
				{
					double fit = 0;
					// An average of exactly 1 is taken as the untouched initial parameter set, so
					// the raw error is used instead of the residual.
					if (AllTracksParameters[trackIndex].Average() != 1)
					{
						// Dividing by the length per period makes x count periods, so every
						// harmonic in FitFun repeats whole within one period. Subtracting the fit
						// leaves the error that would remain after correction.
						fit = mp.QuanorixPosition - FitFun(mp.QuanorixPosition / EncoderManager.Instance.ActiveProduct.ActiveTarget.GetLengthPerPeriod(trackIndex), AllTracksParameters[trackIndex]) - mp.ReferencePosition;
					}
					else
					{
						fit = mp.QuanorixPosition - mp.ReferencePosition;
					}
					InterpolatedErrorValues.Add(fit);
				}
				clusterAverage.Add(InterpolatedErrorValues.Average());
			}
			return (clusterAverage.Max() - clusterAverage.Min()) / 2;
		}

		/// <summary>
		/// The calculated linearisation results.
		/// </summary>
		public LinearisationResult Result { get { return AllTracksResult[0]; } set { AllTracksResult[0] = value; } }     

		/// <summary>
		/// Individual error curves
		/// </summary>
		public ObservableCollection<Tuple<int, double>> Fits { get { return AllTrackFits[0]; } set { AllTrackFits[0] = value; } }

        /// <summary>
        /// All measurements are grouped together in clusters based on the QuanorixPosition 
        /// </summary>
        public ConcurrentDictionary<double, LinearizationCluster> MeasurementClusters { get { return AllTracksMeasurementClusters[0]; } private set { AllTracksMeasurementClusters[0] = value; } }

		/// <summary>
		/// Optional event for individual clusters being added
		/// </summary>
		public event EventHandler<ValueChangedEventArgs<LinearizationCluster>> ClusterAdded;

        /// <summary>
        /// Adds the <see cref="LinearisationMeasurementPoint"/> to a cluster based on the <see cref="LinearisationMeasurementPoint.QuanorixPosition"/>
        /// </summary>
        /// <param name="mp"></param>
        protected void clusterMeasurementPoint(LinearisationMeasurementPoint mp, int trackIndex=0)
        {
            // The cluster is built before the lookup. If TryAdd finds the key already present,
            // this cluster is dropped and the point joins the stored one. Keys compare by exact
            // double equality, so only identical readings share a cluster.
            LinearizationCluster newCluster = new LinearizationCluster(mp.QuanorixPosition);
            newCluster.AddPoint(mp);
            if (AllTracksMeasurementClusters[trackIndex].TryAdd(mp.QuanorixPosition, newCluster))
            {
                // Index is the dictionary count right after insertion, so clusters added one at a
                // time are numbered from 1 in arrival order.
                newCluster.Index = AllTracksMeasurementClusters[trackIndex].Count; 
                newCluster.TrackIndex = trackIndex;
                // Raised only when a new cluster is created, not when a point joins an existing
                // one.
                ClusterAdded?.Invoke(this, new ValueChangedEventArgs<LinearizationCluster>(newCluster));
            }
            else
            {
                AllTracksMeasurementClusters[trackIndex][mp.QuanorixPosition].AddPoint(mp);
            }
        }

		/// <summary>
		/// 8-harmonic sine series fit, used in fitting error curve in non-linear least square optimizer
		/// </summary>
		/// <param name="x">QuanorixPosition</param>
		/// <param name="p">Parameters</param>
		/// <returns></returns>
		protected double FitFun(double x, double[] p)
		{
			// p[0] is a constant offset. Harmonic k has amplitude p[2k-1] and phase p[2k],
			// measured in periods of x. For example, with only p[1] = 2 non-zero, x = 0.25 gives
			// 2·sin(π/2) = 2.
			return p[0] + p[1] * Math.Sin(2 * Math.PI * (x + p[2]))
						+ p[3] * Math.Sin(2 * 2 * Math.PI * (x + p[4]))
						+ p[5] * Math.Sin(3 * 2 * Math.PI * (x + p[6]))
						+ p[7] * Math.Sin(4 * 2 * Math.PI * (x + p[8]))
						+ p[9] * Math.Sin(5 * 2 * Math.PI * (x + p[10]))
						+ p[11] * Math.Sin(6 * 2 * Math.PI * (x + p[12]))
						+ p[13] * Math.Sin(7 * 2 * Math.PI * (x + p[14]))
						+ p[15] * Math.Sin(8 * 2 * Math.PI * (x + p[16]));
		}

		/// <summary>
		/// Puts the interface board back into normal measurement mode.
		/// </summary>
		protected void Stop()
		{
			// Stop measure mode
			InterfaceBoard.Instance.MeasurementMode = API.Definitions.MeasurementModeEnum.NORMAL;
		}

		public double[] Parameters
		{ get { return AllTracksParameters[0]; } private set{ AllTracksParameters[0] = value; } }

		/// <summary>
		/// Returns a copy of the track's parameters with p[0] zeroed. The LUT then corrects only
		/// the periodic shape, not a constant shift.
		/// </summary>
		protected double[] _parametersNoOffset(int trackIndex=0)
		{
			double[] parametersNoOffset = new double[AllTracksParameters[trackIndex].Length];
			parametersNoOffset[0] = 0;
			for (int i = 1; i < AllTracksParameters[trackIndex].Length; i++)
			{
				parametersNoOffset[i] = AllTracksParameters[trackIndex][i];
			}
			return parametersNoOffset;
		}

        public EncoderLUT CalculateLUT(int trackIndex=0, int chipIndex=0)
        {
            try
            {
				EncoderLUT newLut = new EncoderLUT(API.Definitions.ConfigurationLocation.RAM);
				newLut.LUTOption = EncoderManager.Instance.GetLUTOption(8, chipIndex);

				// Parameters pass directly to the LM-optimizer
				double[] X = new double[AllTracksMeasurementClusters[trackIndex].Count];
				// X and Y are filled in one pass over the dictionary, so X[j] and Y[j] always come
				// from the same cluster.
				double[] Y = new double[AllTracksMeasurementClusters[trackIndex].Count];
				int j = 0;
				foreach (KeyValuePair<double, LinearizationCluster> mcKey in AllTracksMeasurementClusters[trackIndex])
				{
					X[j] = mcKey.Value.QuanorixPosition / EncoderManager.Instance.ActiveProduct.ActiveTarget.GetLengthPerPeriod(trackIndex);
					Y[j] = mcKey.Value.NonLinearity;
					j++;
				}
				var solver = new LMSolver();
				// The stored parameters are the starting guess, so a repeated call starts from the
				// previous fit.
				var opt = solver.FitCurve(FitFun, AllTracksParameters[trackIndex], X, Y);
				AllTracksParameters[trackIndex] = opt.OptimizedParameters;


				//____  Setup linearisation fits for graph
				AllTrackFits[trackIndex].Clear();
				foreach (LinearizationCluster cluster in AllTracksMeasurementClusters[trackIndex].Values)
				{
					// Each graph point pairs a cluster's Index with the fitted error at that
					// cluster's position.
					AllTrackFits[trackIndex].Add(new Tuple<int, double>(cluster.Index, FitFun(cluster.QuanorixPosition / EncoderManager.Instance.ActiveProduct.ActiveTarget.GetLengthPerPeriod(trackIndex), AllTracksParameters[trackIndex])));
				}

				double indexOffset = 0;
				// The index offset applies only to non-absolute sensors that are not on a PIC
				// module; in every other case it stays 0.
				if (!EncoderManager.Instance.ActiveProduct.Code.IsAbsoluteSensor && !InterfaceBoard.Instance.IsPicModule)
				{
					// Prepare an index-offset to compensate for the worst case 404 index delay.
					indexOffset = EncoderManager.Instance.ActiveProduct.ActiveTarget.GetLengthPerPeriod(trackIndex) / EncoderManager.Instance.DefaultActiveChip.MemoryMap.ConfigurationRAM.Core.IndexCount;
					if (Configuration.IndexConnection == LinearisationConfiguration.IndexConnectionEnum.CONNECTED)  // in case index not connected, no need to compensate
					{
						if (Configuration.Mode == LinearisationConfiguration.ModeEnum.CONTINUOUS)
						{
							if (EncoderManager.Instance.ActiveProduct.ChipVersion < Definitions.ChipVersion.V4A)
							{
								if (Configuration.SingleTrackDirection == LinearisationConfiguration.LinearisationDirectionEnum.POSITIVE)
								{
									indexOffset *= 2.5;
								}
								else if (Configuration.SingleTrackDirection == LinearisationConfiguration.LinearisationDirectionEnum.NEGATIVE)
								{
									indexOffset *= 1.5;
								}
							}
							else
							{
								if (Configuration.SingleTrackDirection == LinearisationConfiguration.LinearisationDirectionEnum.POSITIVE)
								{
									indexOffset *= 1.5;
								}
								else if (Configuration.SingleTrackDirection == LinearisationConfiguration.LinearisationDirectionEnum.NEGATIVE)
								{
									indexOffset *= 0.5;
								}
							}
						}
						else if (Configuration.Mode == LinearisationConfiguration.ModeEnum.TRIGGERED)
						{
							if (EncoderManager.Instance.ActiveProduct.ChipVersion < Definitions.ChipVersion.V4A)
							{
								// In triggered mode, older chips use no offset and V4A or later
								// use the negative base offset. A negative offset moves the sample
								// points forward.
								indexOffset *= 0;
							}
							else
							{
								indexOffset *= -1;
							}
						}
					}
					else //not connected
					{
						indexOffset = 0;
					}
				}

				// newLut.Entries is indexed with this array's length, so it must hold at least as
				// many entries.
				LUTEntry[] entries = InterfaceBoard.Instance.ActiveConfiguration.LUT.Entries;
				newLut.LutSaturatedAtLinearization = false;
				for (int i = 0; i < entries.Length; i++)
				{
					// Entry i samples the period at i/N of its length, shifted back by
					// indexOffset, and values outside the period are wrapped by one period. For
					// example, with a period of 20, 64 entries and an offset of 5, entry 0 gives
					// -5, which wraps to 15.
					double angle = (((i * EncoderManager.Instance.ActiveProduct.ActiveTarget.GetLengthPerPeriod(trackIndex)) / entries.Length) - indexOffset);
					if (angle < 0)
					{
						angle = EncoderManager.Instance.ActiveProduct.ActiveTarget.GetLengthPerPeriod(trackIndex) + angle;
					}
					else if (angle > EncoderManager.Instance.ActiveProduct.ActiveTarget.GetLengthPerPeriod(trackIndex))
					{
						angle = angle - EncoderManager.Instance.ActiveProduct.ActiveTarget.GetLengthPerPeriod(trackIndex);
					}
					// Converts the negated fit from length units into degrees of one period. For
					// example, a fit of 0.5 over a period of 20 gives -0.5 / 20 · 360 = -9.
					double delta = -FitFun(angle / EncoderManager.Instance.ActiveProduct.ActiveTarget.GetLengthPerPeriod(trackIndex), _parametersNoOffset(trackIndex)) / EncoderManager.Instance.ActiveProduct.ActiveTarget.GetLengthPerPeriod(trackIndex) * 360;

					// Any entry beyond ±45 degrees sets the saturation flag, but the value is
					// still written as it is.
					if (delta < -45 || delta > 45)
						newLut.LutSaturatedAtLinearization = true;

					newLut.Entries[i].Angle = (float)delta;
				}

				return newLut;
            }
            catch (Exception ex)
            {
                // Any exception is logged and a blank RAM LUT is returned instead.
                // AllTracksParameters may already hold the new fit if the failure happened after
                // the solver ran.
                Logger.Error(ex);
                return new EncoderLUT(API.Definitions.ConfigurationLocation.RAM);
            }
        }

        #endregion
    }
}
