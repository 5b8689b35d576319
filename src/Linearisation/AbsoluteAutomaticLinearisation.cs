using csem.Collections;
using LMDotNet;
using Quanorix.API.Definitions;
using Quanorix.API.Exceptions;
using Quanorix.API.Hardware;
using Quanorix.API.Product;
using Quanorix.API.Results;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Quanorix.API.Linearisation {
	/// <summary>
	/// Performes the linearisation based on an absolute an an incremental encoder
	/// </summary>
	public class AbsoluteAutomaticLinearisation : LinearisationBase {
		/// <summary>
		/// Index of the Spiral Track
		/// </summary>
		private int _spiralIndex => EncoderManager.Instance.ActiveProduct.ActiveTarget.SpiralTrackIndex;

		/// <summary>
		/// Index of the Incremental Track
		/// </summary>
		private int _incIndex => _spiralIndex == 0 ? 1 : 0;

		/// <summary>
		/// Stores the Numbers of Periods that were counted on the incremental encoder during testing for direction
		/// </summary>
		private List<int> _numberOfCurrentPeriod = new List<int>();

		/// <summary>
		/// Stores the number of repetitions the incremental encoder has to sweep to go around the spiral encoder
		/// </summary>
		private int _repetitions;

		#region MetaConfig
		private static readonly int POSRES = 65536;
		private static readonly int DIRnSPEED_FILTER_SIZE = 10;

		#endregion
		/// <summary>
		/// List of all tasks during linearisation
		/// </summary>
		private List<Task> _tasks = new List<Task>();

		/// <summary>
		/// Connection to the thread responsible for reading from the modules
		/// </summary>
		private Thread _dataPollThread;

		/// <summary>
		/// Tick of the last processed data point
		/// </summary>
		private long _lastTick;

		/// <summary>
		/// Tick of the first data point
		/// </summary>
		private long _firstTick;

		/// <summary>
		/// Stores the direction average of the last DIRnSPEED_FILTER_SIZE data points
		/// </summary>
		private List<CircularBuffer<double>> _dirAvg = new List<CircularBuffer<double>>();

		/// <summary>
		/// Stores the last data point on the modules
		/// </summary>
		private List<int> _lastAbsADC = new List<int>();

		/// <summary>
		/// Stores the last data point on the reference encoder
		/// </summary>
		private List<double> _lastAbsRefPos = new List<double>();

		/// <summary>
		/// Stores the absolute reference positions for all tracks 
		/// </summary>
		private List<double> _absRefStartPosition = new List<double>();

		/// <summary>
		/// Stores the raw ADC data
		/// </summary>
		private List<List<int>> _rawADCData = new List<List<int>>();


		/// <summary>
		/// Initializes a new instance of the <see cref="AbsoluteAutomaticLinearisation"/> class.
		/// </summary>
		public AbsoluteAutomaticLinearisation() : base() { }

		/// <summary>
		/// Starts the linearisation routine.
		/// </summary>
		public override void Start( ) {

			Status = LinearisationStatus.STARTING;

			// Clear measurements for all tracks
			foreach (var d in this.AllTracksMeasurementClusters) {
				// Old clusters are cleared so points from a previous run are not mixed into the
				// new LUT.
				d.Clear();
			}

			// Prepare result according to calibration mode
			switch (Configuration.Goal) {
				// Details handled in the following case:
				case LinearisationConfiguration.GoalEnum.NEW_LINEARISATION:
					var defaultLut = new EncoderLUT(ConfigurationLocation.RAM);	// Default LUT is always in RAM
					foreach (var chip in EncoderManager.Instance.ActiveProduct.Chips) {
						if (!chip.MemoryMap.ConfigurationRAM.LUT.Equals(defaultLut)) {
							// A new linearisation starts from the default LUT, so old corrections
							// do not distort the raw readings.
							chip.MemoryMap.ConfigurationRAM.LUT.CopyFrom(defaultLut);
						}
					}
					// Falls through so the shared setup also runs for a new linearisation.
					goto case LinearisationConfiguration.GoalEnum.VERIFICATION;
				case LinearisationConfiguration.GoalEnum.VERIFICATION:
					for (int i = 0; i < Configuration.TrackDirection.Count; i++) {
						// Directions are found again in every run by the polling thread.
						Configuration.TrackDirection[i] = LinearisationConfiguration.LinearisationDirectionEnum.UNDEFINED;
					}

					// Prepare for starting encoder
					if (Configuration.Mode == LinearisationConfiguration.ModeEnum.AUTOMATIC) {
						// set measurement mode
						if (!InterfaceBoard.Instance.IsPicModule) {
							InterfaceBoard.Instance.MeasurementMode = MeasurementModeEnum.NORMAL;
						} else {
							InterfaceBoard.Instance.MeasurementMode = MeasurementModeEnum.DAQ;
							InterfaceBoard.Instance.StartRefCounter();
						}

						//Repetitions taken from configuration here
						_repetitions = Configuration.LeadTrackRepetitions;

						//Start RAM
						try {
							InterfaceBoard.Instance.StartRAM();
						} catch (AssistException ex) {
							Logger.Error(ex);
							// Rethrowing with "throw ex" resets the stack trace.
							throw ex;
						}

						//Start Reading Thread
						_dataPollThread = new Thread(dataPollingFun);
						_dataPollThread.Start();
					} else {
						Status = LinearisationStatus.CANCELED;
						return;
					}
					Status = LinearisationStatus.READY;
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Stops the linearisation routine.
		/// </summary>
		public override void Cancel() {
			if (InterfaceBoard.Instance == null) return;

			Result.Message = "Linearisation Aborted.";
			_cancel();
		}

		private void _cancel() {

			Status = LinearisationStatus.CANCELING;

			if(_dataPollThread != null) {
				// Blocks until the polling loop has seen the cancel status and finished.
				_dataPollThread.Join();
			}
			InterfaceBoard.Instance.StopEncoder();

			Status = LinearisationStatus.CANCELED;
		}


		/// <summary>
		/// Adds a measurement point asynchronously and updates the progress of the lead track.
		/// </summary>
		private async Task addMeasurementPointAsync(double refPos, double quanorixPos, double startQuanorixPos, int trackIndex) {

			await Task.Factory.StartNew(() => {
				var newMeasurementPoint = new LinearisationMeasurementPoint(refPos, quanorixPos);
				if (trackIndex == EncoderManager.Instance.ActiveProduct.ActiveTarget.LeadTrackIndex) {
					double actualTravelDistance;
					if (Configuration.TrackDirection[trackIndex] == LinearisationConfiguration.LinearisationDirectionEnum.POSITIVE) {
						actualTravelDistance = Math.Abs(newMeasurementPoint.QuanorixPosition - startQuanorixPos);
					} else {
						// Moving negative, the travel is counted back from the start plus the full
						// sweep length.
						actualTravelDistance = Math.Abs(_repetitions * InterfaceBoard.Instance.ActiveConfiguration.Core.PeriodLength + startQuanorixPos - newMeasurementPoint.QuanorixPosition);
					}
					var desiredTravelDistance = _repetitions * InterfaceBoard.Instance.ActiveConfiguration.Core.PeriodLength;
					if(Configuration.Mode == LinearisationConfiguration.ModeEnum.AUTOMATIC) {
						Progress = actualTravelDistance / desiredTravelDistance;
						// The lead track covering the full sweep ends the run. stop() only moves
						// ONGOING to FINISHING, and that point is not clustered.
						if (Progress >= 1) {
							stop();
							return;
						}
					}
				}
				clusterMeasurementPoint(newMeasurementPoint, trackIndex);
			});
		}

		private void stop() {
			if(Status == LinearisationStatus.ONGOING) {
				Status = LinearisationStatus.FINISHING;
			}
		}

		/// <summary>
		/// Reads Data from the Modules.
		/// </summary>
		private void dataPollingFun() {
			//State Variables
			_firstTick = 0;												// First datapoint
			_lastTick = 0;                                              // Helper variable for speed calculation
			_rawADCData.Clear();                                        // List for storing data;
			_tasks.Clear();                                             // Task list for adding intermediate points
			_numberOfCurrentPeriod.Clear();                             // Per-track state, filled again below for this run
			_absRefStartPosition.Clear();
			_lastAbsADC.Clear();
			_dirAvg.Clear();
			_lastAbsRefPos.Clear();

			var oldEncPos = new List<int>();                            // List for storing the ADC values
			var posStartPos = new List<List<double>>();					// List for storing the possible absolute offsets
			var startRefEncPos = 0d;									// Encoder position of the lead track at the start of the measurement

			List<int> oldMultiEncPos = new List<int>();

			for (int i = 0; i < EncoderManager.Instance.ActiveProduct.NumberOfChips; i++) {
				oldEncPos.Add(int.MinValue);
				Configuration.TrackInvert[i] = false;
				_numberOfCurrentPeriod.Add(0);

				_absRefStartPosition.Add(double.NaN);

				_lastAbsADC.Add(int.MaxValue);
				_dirAvg.Add(new CircularBuffer<double>(DIRnSPEED_FILTER_SIZE));
				_lastAbsRefPos.Add(0d);
				posStartPos.Add(new List<double>());
			}

			// Allocation Variables
			var quanorix = 0d;
			var numberOfChips = EncoderManager.Instance.ActiveProduct.NumberOfChips;

			// Wait for encoder to settle down
			Thread.Sleep((int)Math.Floor(Math.Max(30000, 30000 * (Result.SingleTrackConfiguration.Core.Resolution.Option - 8)) / Result.SingleTrackConfiguration.Core.MaxSpeed.MaxFrequency));

			var stopWatchVar = new Stopwatch();
			var readTime = new Stopwatch();
			stopWatchVar.Start();
			// Runs until a status at or above FINISHING is set, from Cancel, from a failure here,
			// or from FINISHING via stop().
			while (Status < LinearisationStatus.FINISHING) {

				if (InterfaceBoard.Instance?.ActiveConfiguration != null) {	//no null exception if thread is still running but module no longer connected
					readTime.Restart();

					//Read Measurement
                    var result = InterfaceBoard.Instance.ReadSingleMeasurement(numberOfChips) as MultiEncoderPositionRefResult;
					// Raw readings are kept only for multi-chip products. They feed the offset and
					// eccentricity fit.
					if (numberOfChips > 1) _rawADCData.Add(result.MultiEncoderPosition);

					//Wait for change in periodic track
					if (Configuration.TrackDirection.Contains(LinearisationConfiguration.LinearisationDirectionEnum.UNDEFINED)) {

						if (oldMultiEncPos == null || oldMultiEncPos.Count == 0) oldMultiEncPos = result.MultiEncoderPosition; //first time init

						for (int i = 0; i < EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks.Count(); i++) {

							if (Configuration.TrackDirection[i] == LinearisationConfiguration.LinearisationDirectionEnum.UNDEFINED) {

								// Signed shortest-path difference between two raw readings on the
								// 0..65535 period scale, so a wrap from near 65535 to near 0
								// counts as a small positive step.
								int d = (result.MultiEncoderPosition[i] - oldMultiEncPos[i]).ModToSigned(POSRES);
								var a = Math.Abs(d);

								bool isSpiral = i == EncoderManager.Instance.ActiveProduct.ActiveTarget.SpiralTrackIndex;

								//Initializing the lists of possible offsets
								if (posStartPos[i].Count < 10 && a < POSRES / 2 || a < POSRES / (isSpiral ? 64 : 16)) {
									if (!posStartPos[i].Contains((double)result.ABCounterRef)) {
										posStartPos[i].Add(result.ABCounterRef);
									}
								} else {
									var expectedEnd = (double)Configuration.LeadTrackRepetitions * EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks[i].PeriodValue / EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks[EncoderManager.Instance.ActiveProduct.ActiveTarget.LeadTrackIndex].PeriodValue;
									// Too few distinct reference counts before the track moved
									// means the reference advanced too little per track step. Two
									// samples are required when more than 20 track periods are
									// expected over the run, otherwise five.
									if (posStartPos[i].Count < (expectedEnd > 20 ? 2 : 5)) {
										Result.Message = $"Movement too fast or resolution of the reference encoder too low for reliable linearization of track {i+1}";
										Result.Status = ResultStatus.Failed;
										Status = LinearisationStatus.CANCELING;
										break;
									}

									//Positive and reference encoder starts in the beginning
									if (d > 0) {

										Configuration.TrackDirection[i] = LinearisationConfiguration.LinearisationDirectionEnum.POSITIVE;

										_numberOfCurrentPeriod[i] = 0;
										// The first and last collected reference counts decide the
										// inversion. A step from first to last below minus half the
										// sample count means the reference counted down while the
										// track counted up.
										Configuration.TrackInvert[i] = posStartPos[i][posStartPos[i].Count - 1] - posStartPos[i][0] < -posStartPos[i].Count / 2;

									} else if (d < 0) {
										//Reference Encoder starts at the end of the periodic encoder
										Configuration.TrackDirection[i] = LinearisationConfiguration.LinearisationDirectionEnum.NEGATIVE;
										if(i == EncoderManager.Instance.ActiveProduct.ActiveTarget.LeadTrackIndex) {
											// Moving negative means the run starts at the far end,
											// so the period counter begins at the full repetition
											// count. For other tracks that count is scaled by the
											// period ratio to the lead track and floored.
											_numberOfCurrentPeriod[i] = Configuration.LeadTrackRepetitions;
										} else {	// Spiral Track
											_numberOfCurrentPeriod[i] = (int)Math.Floor(Configuration.LeadTrackRepetitions * EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks[i].PeriodValue / EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks[EncoderManager.Instance.ActiveProduct.ActiveTarget.LeadTrackIndex].PeriodValue);
										}
										Configuration.TrackInvert[i] = posStartPos[i][posStartPos[i].Count - 1] - posStartPos[i][0] > posStartPos[i].Count / 2;

									}
								}
							}
						}

						// A failed direction search skips the rest of this cycle, including the
						// pacing sleep below.
						if (Status == LinearisationStatus.CANCELING) { continue; }

					} else {
						//Start measuring once the start positions of all tracks are known
						if (_absRefStartPosition.Contains(double.NaN) == false && Status != LinearisationStatus.CANCELING) {
							Status = LinearisationStatus.ONGOING;
						}


						//Create measurement point
						for (int i = 0; i < EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks.Count(); i++) {
							if (Status == LinearisationStatus.READY) {
								var multiEncoderPosition = result.MultiEncoderPosition[i];
								var refCounter = result.ABCounterRef;

								if (i == EncoderManager.Instance.ActiveProduct.ActiveTarget.LeadTrackIndex) {
									startRefEncPos = (multiEncoderPosition * InterfaceBoard.Instance.ActiveConfiguration.Core.Target.GetLengthPerPeriod(i) / POSRES);
								}

								if (InterfaceBoard.Instance.ActiveConfiguration.Core.Target is Scale) {
									// Absolute offset between track and reference. It is the track
									// position in length units (whole periods plus fraction,
									// sign-adjusted) minus the current reference distance. For
									// example, period 2, raw 16384, period length 1 and reference
									// 0 give 2.25.
									_absRefStartPosition[i] = (Configuration.TrackInvert[i] ? -1 : 1) * (_numberOfCurrentPeriod[i] + (double)multiEncoderPosition / POSRES) * InterfaceBoard.Instance.ActiveConfiguration.Core.Target.GetLengthPerPeriod(i) - refCounter * InterfaceBoard.Instance.ReferenceEncoderResolution;
								} else if (InterfaceBoard.Instance.ActiveConfiguration.Core.Target is Codewheel) {
									_absRefStartPosition[i] = (Configuration.TrackInvert[i] ? -1 : 1) * (_numberOfCurrentPeriod[i] + (double)multiEncoderPosition / POSRES) * InterfaceBoard.Instance.ActiveConfiguration.Core.Target.GetLengthPerPeriod(i) - refCounter * 360d / InterfaceBoard.Instance.ReferenceEncoderResolution;
								}
							} else if (Math.Abs(result.MultiEncoderPosition[i] - oldEncPos[i]) > 32768) {
								if ((result.MultiEncoderPosition[i] - oldEncPos[i] < -32368)) {
									_numberOfCurrentPeriod[i]++;
								} else if ((result.MultiEncoderPosition[i] - oldEncPos[i] > 32368)) {
									_numberOfCurrentPeriod[i]--;
								}
							}

							//Create the Measurement Point
							if (Status == LinearisationStatus.ONGOING) {
								var encoderPosition = 0;
								var refEncoderPosition = 0.0;

								if (InterfaceBoard.Instance.ActiveConfiguration.Core.Target is Scale) {
									refEncoderPosition = (Configuration.TrackInvert[i] ? -1 : 1) * (result.ABCounterRef * InterfaceBoard.Instance.ReferenceEncoderResolution + _absRefStartPosition[i]);
								} else if (InterfaceBoard.Instance.ActiveConfiguration.Core.Target is Codewheel) {
									refEncoderPosition = (Configuration.TrackInvert[i] ? -1 : 1) * (result.ABCounterRef * 360d / InterfaceBoard.Instance.ReferenceEncoderResolution + _absRefStartPosition[i]);
								}
								// Unwrapped position in raw counts. For example, period 3 and raw
								// 100 give 3*65536+100.
								encoderPosition = _numberOfCurrentPeriod[i] * POSRES + result.MultiEncoderPosition[i];

								if (_lastTick != 0 && _lastAbsADC[i] != int.MaxValue) {
									_dirAvg[i].Write(encoderPosition - _lastAbsADC[i]);
									// After ten steps, a mean step more than four standard
									// deviations against the fixed direction means the motion
									// reversed. The run is then cancelled.
									if (_dirAvg[i].Count == DIRnSPEED_FILTER_SIZE && Configuration.TrackDirection[i] == LinearisationConfiguration.LinearisationDirectionEnum.NEGATIVE && _dirAvg[i].Average() > 4 * _dirAvg[i].StDev()) {
										Result.Message = "Direction of linearisation inconsistent. Keep direction once a linearisation has been started.";
										Result.Status = ResultStatus.Failed;
										Status = LinearisationStatus.CANCELING;
										break;
									}
									if (_dirAvg[i].Count == DIRnSPEED_FILTER_SIZE && Configuration.TrackDirection[i] == LinearisationConfiguration.LinearisationDirectionEnum.POSITIVE && _dirAvg[i].Average() < -4 * _dirAvg[i].StDev()) {
										Result.Message = "Direction of linearisation inconsistent. Keep direction once a linearisation has been started.";
										Result.Status = ResultStatus.Failed;
										Status = LinearisationStatus.CANCELING;
										break;
									}
								}

								_lastAbsADC[i] = encoderPosition;

								if (InterfaceBoard.Instance.ActiveConfiguration.Core.Target is Scale) {
									quanorix = encoderPosition * EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks[i].PeriodValue / POSRES;
								} else if (InterfaceBoard.Instance.ActiveConfiguration.Core.Target is Codewheel) {
									quanorix = encoderPosition * 360d / (POSRES * EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks[i].PeriodValue);
								}

								//Test if the reference encoder has moved
								if (!refEncoderPosition.Equals(_lastAbsRefPos[i])) {
									_lastAbsRefPos[i] = refEncoderPosition;

									// Points are added on worker tasks and are not awaited here.
									// They are all joined after the loop with a 2 s limit.
									_tasks.Add(addMeasurementPointAsync(refEncoderPosition, quanorix, startRefEncPos, i));
								}
							}
							oldEncPos[i] = result.MultiEncoderPosition[i];
						}
						// On a direction failure the tick update and the pacing sleep are skipped.
						// The loop then exits on the CANCELING status.
						if (Status == LinearisationStatus.CANCELING) continue;

						_lastTick = result.TimeStamp.Ticks;
						if (_firstTick == 0) _firstTick = result.TimeStamp.Ticks;
					}
					readTime.Stop();
					// Paces polling to about one read every 10 ms, with at least a 1 ms sleep.
					Thread.Sleep((int)Math.Max(1, 10 - readTime.Elapsed.TotalMilliseconds));
				}
			}
			// Tasks still running after 2 s mark the run as failed, so no LUT is written.
			if (Task.WaitAll(_tasks.ToArray(), 2000) == false) {
				Result.Status = ResultStatus.Failed;
				Status = LinearisationStatus.CANCELING;
				Result.Message = "Failed to wait for all tasks. Canceling measurement.";
			}

			stopWatchVar.Stop();

			if (InterfaceBoard.Instance != null) {
				InterfaceBoard.Instance.StopEncoder();
				if (Status != LinearisationStatus.CANCELING) {

					if (Configuration.Goal == LinearisationConfiguration.GoalEnum.NEW_LINEARISATION) {
						for (int i = 0; i < EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks.Count(); i++) {
							var lut = CalculateLUT(i, i);
							EncoderManager.Instance.ActiveProduct.Chips[i]?.MemoryMap?.ConfigurationRAM?.LUT.CopyFrom(lut);
							AllTracksResult[i].SingleTrackConfiguration.LUT.CopyFrom(lut);
							if (lut.LutSaturatedAtLinearization) {
								AllTracksResult[i].Status = ResultStatus.Warning;
								AllTracksResult[i].Message = "The required linearization correction exceeded the maximum possible correction of +/-45°. Saturated to +/-45°. \nPlease verify the remaining non-linearity using the \"Validate RAM LUT\" function.";
							} else {
								AllTracksResult[i].Status = ResultStatus.Success;
							}
						}
					}

					// DateTime ticks are 100 ns, so this converts the run time to seconds.
					double time = (_lastTick - _firstTick) / (double)TimeSpan.TicksPerSecond;
					double travelRange = _repetitions * InterfaceBoard.Instance.ActiveConfiguration.Core.PeriodLength;

					for (int i=0; i < EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks.Count();i++) {

						// Mean speed is compared with MaxFrequency times length per period divided
						// by 60, which turns a per-minute rate into per-second.
						if (travelRange / time > InterfaceBoard.Instance.ActiveConfiguration.Core.MaxSpeed.MaxFrequency * EncoderManager.Instance.ActiveProduct.ActiveTarget.GetLengthPerPeriod(i) / 60) {

							AllTracksResult[i].Status = ResultStatus.Warning;
							AllTracksResult[i].Message = string.Format("The speed during the linearisation is {0:F1} times too fast to guarantee optimal accuracy.\nPlease change the BB setting of the sensor or reduce the linearisation speed.", travelRange / time / (InterfaceBoard.Instance.ActiveConfiguration.Core.MaxSpeed.MaxFrequency * EncoderManager.Instance.ActiveProduct.ActiveTarget.GetLengthPerPeriod(i) / 60));
						} else if (AllTracksResult[i].Status != ResultStatus.Warning)  {
							AllTracksResult[i].Status = ResultStatus.Success;
						}
					}
					#region CorrectQuanorixParameters
					/*
					 *  1) fit a sinus to the raw data to eliminate the eccentricity from the data (fit2) 
					 *      this should allow us to get the periodicity error curve (same as ecc error)
					 *      subtract the sinus curve from the raw data to clean it 
					 *  2) use an optimization solver (for iterative computations meaning don't just brute force a problem) to find the offset parameter such that:
					 *      angle2 + offset = angle 1 
					 *  
					 *  Note the above only applies to tracks other than the lead track. For the lead track, there is no offset since the lead track defines the position of the query head.
					 */
					if (InterfaceBoard.Instance.IsPicModule
						&& (Configuration.Goal == LinearisationConfiguration.GoalEnum.NEW_LINEARISATION )
						&& EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks.Count > 1
						) {
						//compute the residual error for all tracks other than sel encoder 1 by substraction the computed eccentricity error.
						var rawAngleAdjusted = new List<double[]>();
						foreach (var target in EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks) {
							rawAngleAdjusted.Add(new double[_rawADCData.Count]);
						}

						for (int i = 0; i < _rawADCData.Count; i++) {
							for (int j = 0; j < EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks.Count(); j++) {
								//eccentricity error correction
								var eccentricityError = FitFun(_rawADCData[i][j] / (double)POSRES, _parametersNoOffset(j));
								// The fitted eccentricity, given in length units, is converted
								// back to raw counts and subtracted so the fit works on corrected
								// angles.
								var asAngle = eccentricityError * POSRES / EncoderManager.Instance.ActiveProduct.ActiveTarget.GetLengthPerPeriod(j);
								rawAngleAdjusted[j][i] = (_rawADCData[i][j] - asAngle).Mod(POSRES);
							}
						}
						var x = rawAngleAdjusted[0];
						var y = rawAngleAdjusted[1];

						// Both tracks are scaled to a common period: only the track with fewer
						// periods is multiplied. For example, a ratio of 4 gives multT0=4 and
						// multT1=1.
						double multT0 = (EncoderManager.Instance.ActiveProduct.ActiveTarget.TrackRatio1Div0> 1d ? EncoderManager.Instance.ActiveProduct.ActiveTarget.TrackRatio1Div0 : 1d);
						double multT1 = (EncoderManager.Instance.ActiveProduct.ActiveTarget.TrackRatio1Div0 > 1d ? 1d : 1d / EncoderManager.Instance.ActiveProduct.ActiveTarget.TrackRatio1Div0);

						OptimizationResult result = new LMDotNet.LMSolver().Minimize(
							(p, r) => {
								var parameter = p[0];
								for (int i = 0; i <= y.Length - 1; i++) {
									// Residuals are wrapped to the signed range so the period seam
									// does not create huge errors.
									r[i] = (y[i] * multT1 - (x[i] * multT0 - parameter)).ModToSigned(POSRES);
								}
								return;
							}
							, new double[] { (y[0] * multT1 - x[0] * multT0).ModToSigned(POSRES) }, (y.Length));
						if (EncoderManager.Instance.ActiveProduct.ActiveTarget.TrackRatio1Div0 > 1d) {
							// The offset goes to the track that was scaled up, divided back by its
							// multiplier. The other zero is set to 0.
							EncoderManager.Instance.ActivePicProduct.GetPicProductParam("ZeroEnc1").Value = (ushort)(result.OptimizedParameters[0] / multT0).Mod(POSRES);
							EncoderManager.Instance.ActivePicProduct.GetPicProductParam("ZeroEnc2").Value = 0;
						} else {
							EncoderManager.Instance.ActivePicProduct.GetPicProductParam("ZeroEnc1").Value = 0;
							EncoderManager.Instance.ActivePicProduct.GetPicProductParam("ZeroEnc2").Value = (ushort)((-result.OptimizedParameters[0] / multT1).Mod(POSRES));
						}
						if (EncoderManager.Instance.ActiveProduct.ActiveTarget is Codewheel && EncoderManager.Instance.ActiveProduct.ActiveTarget.SpiralTrackIndex >= 0) {
							EncoderManager.Instance.ActivePicProduct.GetPicProductParam("TargetType").Value = 0x00;

							int rep = 0;
							var inc_spiral_unwrapped = new double[rawAngleAdjusted[0].Length];
							var inc_spiralUnwrapped_Offset = new double[rawAngleAdjusted[0].Length];

							for (int i = 0; i < rawAngleAdjusted[_incIndex].Length; i++) {
								if (i > 0) { // when on the boundary of the circular encoder, check if you switched boundary. 
									// Undoes the period wraps of the incremental track, so its
									// phase can be compared with the spiral track over the whole
									// revolution.
									if (rawAngleAdjusted[_incIndex][i] - rawAngleAdjusted[_incIndex][i - 1] > POSRES / 2) {
										rep -= 1;   //rollover in circular encoder
									} else if (rawAngleAdjusted[_incIndex][i] - rawAngleAdjusted[_incIndex][i - 1] < -POSRES / 2) {
										rep += 1;  //a less then 0 was encounterd
									}
								}
								inc_spiral_unwrapped[i] = (rep * POSRES + rawAngleAdjusted[_incIndex][i]) / (multT0 * multT1);
								inc_spiralUnwrapped_Offset[i] = (inc_spiral_unwrapped[i] - rawAngleAdjusted[_spiralIndex][i]).ModToSigned(POSRES);
							}


							var x2 = rawAngleAdjusted[_spiralIndex];
							var y2 = inc_spiralUnwrapped_Offset;
							OptimizationResult eccentricityFit = new LMDotNet.LMSolver().Minimize(
							(p, r) => {
								var offs = p[0];
								var amp = p[1];
								var phase = p[2];
								for (int i = 0; i <= y2.Length - 1; i++) {
									r[i] = ((y2[i] - offs - amp * Math.Sin((x2[i] + phase) * 2 * Math.PI / POSRES))).ModToSigned(POSRES);
								}
								return;
							}
							, new double[] { y2.ToList().Average(), (y2.Max() - y2.Min()) / 2, x2[y2.ToList().IndexOf(y2.Max())] + (POSRES/4)},
							(y2.Length));

							var streamLineWidth = EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks[_incIndex].PeriodValue;
							// The next power of two above the incremental period value. For
							// example, a period value of 100 gives 128.
							var nextPowerOfTwo = Math.Pow(2, Math.Floor(Math.Log(streamLineWidth) / Math.Log(2)) + 1);
							// A negative amplitude is stored as a positive one with the phase
							// shifted by half a period, because the values are written as
							// unsigned.
							if (eccentricityFit.OptimizedParameters[1] > 0) {
								EncoderManager.Instance.ActivePicProduct.GetPicProductParam("PhaseEcc").Value = (ushort)(eccentricityFit.OptimizedParameters[2]).Mod(POSRES);
								EncoderManager.Instance.ActivePicProduct.GetPicProductParam("AmpEcc").Value = (ushort)(eccentricityFit.OptimizedParameters[1] * nextPowerOfTwo * 4);
							} else {
								EncoderManager.Instance.ActivePicProduct.GetPicProductParam("PhaseEcc").Value = (ushort)(eccentricityFit.OptimizedParameters[2] + POSRES / 2).Mod(POSRES);
								EncoderManager.Instance.ActivePicProduct.GetPicProductParam("AmpEcc").Value = (ushort)(-eccentricityFit.OptimizedParameters[1] * nextPowerOfTwo * 4);
							}

							EncoderManager.Instance.ActivePicProduct.GetPicProductParam("ZeroAPMSB").Value = 0;
							EncoderManager.Instance.ActivePicProduct.GetPicProductParam("ZeroAPLSB").Value = 0;

						}
					}

					#endregion CorrectQuanorixParameters
					Status = LinearisationStatus.DONE;
					InterfaceBoard.Instance.MeasurementMode = MeasurementModeEnum.NORMAL;
				} else {
					Status = LinearisationStatus.CANCELED;
					InterfaceBoard.Instance.MeasurementMode = MeasurementModeEnum.NORMAL; ;
				}
			}
		}
	}
}
