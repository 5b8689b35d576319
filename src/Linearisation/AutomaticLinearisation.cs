/*
 * Runs an automatic linearisation that pairs device positions with reference-encoder positions, in
 * either continuous or triggered mode. Start saves the board and chip settings it will change and
 * prepares the RAM LUT according to the goal. When no index is connected, it first takes an
 * initial position from stationary ADC samples. Continuous mode then starts a polling thread
 * running dataPollingFun, which finishes the run itself. Triggered mode subscribes to per-point
 * events and starts a ReadABI capture whose continuation, triggeredMeasurementFinished, finishes
 * the run. Both paths queue addMeasurmentPointAsync tasks in _tasks, which must complete before
 * CalculateLUT, and both coordinate through Status, relying on its enum order (READY, ONGOING,
 * then FINISHING or CANCELING to stop).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using csem.Collections;
using Quanorix.API.Results;

using Quanorix.API.Definitions;
using Quanorix.API.Communication;
using Quanorix.API.Hardware;
using Quanorix.API.Product;
using Quanorix.API.Exceptions;

namespace Quanorix.API.Linearisation
{
	/// <summary>
	/// Provides a linearisation process running automatically.
	/// </summary>
	public class AutomaticLinearisation : LinearisationBase
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="AutomaticLinearisation"/> class.
		/// </summary>
		public AutomaticLinearisation()
		{
			
		}

		// number of counts used for average calculations to detect direction
		private static readonly int DIRnSPEED_FILTER_SIZE = 10;

		/// <summary>
		/// ResetUponIndex as it was before Start changed it; dataPollingFun writes it back once
		/// polling ends.
		/// </summary>
		private bool _oldResetUponIndex;

		/// <summary>
		/// Reference count at the first positive index event in triggered mode; later reference
		/// counts are taken relative to it.
		/// </summary>
		private int _refStartCount;

		/// <summary>
		/// Count returned by GetInitialPosition when no index is connected, and 0 otherwise;
		/// polling subtracts it from the AB counter to build index-relative counts.
		/// </summary>
		private int _quanorixNoIndexStartCount;

		/// <summary>
		/// Reference offset subtracted from every reference position so that the first index lands
		/// near zero; for negative runs it is also shifted by LeadTrackRepetitions periods.
		/// </summary>
		private double _absRefStartPosition;

		/// <summary>
		/// NaN means no previous point. Triggered mode uses it to gate the missed-point check, and
		/// polling uses it to skip repeated reference positions.
		/// </summary>
		private double _lastAbsRefPos;

		/// <summary>
		/// Zero means no ONGOING sample has been taken yet, and the direction and speed checks are
		/// gated on it. Polling stores sample timestamps here; triggered mode stores wall-clock
		/// ticks and only tests them against zero.
		/// </summary>
		private long _lastTick;

		/// <summary>
		/// Timestamp of the first ONGOING polled sample; together with _lastTick it gives the
		/// travel time for the final speed check.
		/// </summary>
		private long _firstTick;

		/// <summary>
		/// Written by every point task, so it holds the value from whichever task wrote last; it
		/// feeds continuous progress and the final speed check.
		/// </summary>
		private double _traveledDistance;

		/// <summary>
		/// Expected number of periods: LeadTrackRepetitions in continuous mode and one more in
		/// triggered mode; it scales both progress and the maximum travel.
		/// </summary>
		private int _repetitions;

		/// <summary>
		/// Current period index; polling multiplies it by IndexCount to extend the AB count across
		/// periods, and it counts down for negative runs.
		/// </summary>
		private int _repetition;

		/// <summary>
		/// Triggered-mode scale from reference counts to display units: the reference resolution
		/// for scales, or 360 divided by the resolution (degrees per count) for codewheels.
		/// </summary>
		private double _refEncoderRes;
		
		/// <summary>
		/// Saved copies of RAM entries 0x11 and 0x12. Start overwrites the initial values before
		/// use, and the copies are written back after a failed initial position and at the end of
		/// polling.
		/// </summary>
		private byte[] _oldIndexPosition = new byte[] { byte.MaxValue, byte.MaxValue };
		
		/// <summary>
		/// Previous device count; the int.MaxValue start value is only read after _lastTick has
		/// become nonzero, and by then it has been replaced.
		/// </summary>
		private int _lastQuanorixCount = int.MaxValue;

		/// <summary>
		/// Previous reference count in triggered mode; it feeds the direction average and the
		/// missed-point check.
		/// </summary>
		private int _lastRefCount = int.MaxValue;
		
		/// <summary>
		/// Triggered mode: device count at the first index, subtracted from every later count.
		/// Polling: the last index counter seen, where a change means an index was passed.
		/// </summary>
		private int _indexValue = int.MaxValue;
		
		/// <summary>
		/// Thread created only in continuous mode; _cancel joins it before stopping the encoder.
		/// </summary>
		private Thread _dataPollThread;
		
		/// <summary>
		/// Stores the last values that give the direction to allow filtering
		/// </summary>
		private CircularBuffer<double> _dirAvg = new CircularBuffer<double>(DIRnSPEED_FILTER_SIZE);

		/// <summary>
		/// The bookkeeping tasks for the calculation - needed later for wait
		/// </summary>
		private List<Task> _tasks = new List<Task>();
		
		/// <summary>
		/// Starts this instance.
		/// </summary>
		public override void Start()
		{
			this.Status = LinearisationStatus.STARTING;

			// Reset per-run state. The NaN skips the missed-point check on the first triggered
			// sample. _firstTick, _indexValue and _tasks are reset elsewhere, by dataPollingFun or
			// by the triggered branch.
			this._lastAbsRefPos = double.NaN;
			this._absRefStartPosition = 0;
			this._lastTick = 0;
			this._repetitions = 0;
			this._lastQuanorixCount = int.MaxValue;

			// Capture the settings this run overwrites so they can be restored afterwards.
			this._oldResetUponIndex = InterfaceBoard.Instance.ResetUponIndex;
			this._oldIndexPosition[0] = EncoderManager.Instance.DefaultActiveChip.MemoryMap.RAMConfigEntries[0x11].RAMData;
			this._oldIndexPosition[1] = EncoderManager.Instance.DefaultActiveChip.MemoryMap.RAMConfigEntries[0x12].RAMData;

			// clear measurementclusters
			this.MeasurementClusters.Clear();
			
			// reset lut, index position
			switch (this.Configuration.Goal)
			{
				// A new linearisation replaces the RAM LUT with a freshly constructed one and
				// zeroes entries 0x11 and 0x12; verification keeps both as they are.
				case LinearisationConfiguration.GoalEnum.NEW_LINEARISATION:
					EncoderLUT emptyLUT = new EncoderLUT(ConfigurationLocation.RAM);

					// The copy runs only when the tables differ, so an already equal LUT is not
					// rewritten.
					if (!EncoderManager.Instance.DefaultActiveChip.MemoryMap.ConfigurationRAM.LUT.Equals(emptyLUT))
					{
						EncoderManager.Instance.DefaultActiveChip.MemoryMap.ConfigurationRAM.LUT.CopyFrom(emptyLUT);
					}

					EncoderManager.Instance.DefaultActiveChip.MemoryMap.RAMConfigEntries[0x11].RAMData = 0;
					EncoderManager.Instance.DefaultActiveChip.MemoryMap.RAMConfigEntries[0x12].RAMData = 0;
					break;

				case LinearisationConfiguration.GoalEnum.VERIFICATION:
					break;

				// Any other goal returns with Status still STARTING and no capture started.
				default:
					return;
			}

			// set ignoring error in weight selection - only for IT sensors
			if (EncoderManager.Instance.ActiveProduct.Code.IsITSensor && this.Configuration.IndexConnection == LinearisationConfiguration.IndexConnectionEnum.CONNECTED)
			{
				// dataPollingFun sets this entry back to 0b1111_1111 when polling ends.
				EncoderManager.Instance.DefaultActiveChip.MemoryMap.RAMConfigEntries[6].RAMData = 0b1111_1101;
			}


			// do only if index is not connected
			this._quanorixNoIndexStartCount = 0;
			// Without an index line, GetInitialPosition samples the stationary encoder and returns
			// a count that later serves as a virtual index origin.
			if (this.Configuration.IndexConnection == LinearisationConfiguration.IndexConnectionEnum.NOT_CONNECTED)
			{
				this.Status = LinearisationStatus.INITIALPOSITION;
				this._quanorixNoIndexStartCount = this.GetInitialPosition();

				// GetInitialPosition changes Status only through _cancel on failure, so any status
				// other than INITIALPOSITION means it failed. The saved index entries are then
				// restored; ResetUponIndex has not been touched yet.
				if(this.Status != LinearisationStatus.INITIALPOSITION)
				{
					EncoderManager.Instance.DefaultActiveChip.MemoryMap.RAMConfigEntries[0x11].RAMData = this._oldIndexPosition[0];
					EncoderManager.Instance.DefaultActiveChip.MemoryMap.RAMConfigEntries[0x12].RAMData = this._oldIndexPosition[1];
					return;
				}

				// With no index, polling synthesises index passes from AB-count wraps. With an
				// index connected, polling requires this flag to be true and throws otherwise.
				InterfaceBoard.Instance.ResetUponIndex = false;
			}
			else
			{
				InterfaceBoard.Instance.ResetUponIndex = true;
			}

			// The direction is found from the data: by dataPollingFun from the first movement, or
			// by the triggered handler from the index events.
			this.Configuration.SingleTrackDirection = LinearisationConfiguration.LinearisationDirectionEnum.UNDEFINED;

			switch (this.Configuration.Mode)
			{
				case LinearisationConfiguration.ModeEnum.CONTINUOUS:
					InterfaceBoard.Instance.MeasurementMode = MeasurementModeEnum.NORMAL;

                    _repetitions = Configuration.LeadTrackRepetitions;

					// A failure to start capture is logged and rethrown; Status stays STARTING and
					// no thread is started.
					try
					{
						InterfaceBoard.Instance.StartRAM();
					}
					catch (AssistException e)
					{
						this.Logger.Error(e);
						throw e;
					}

                    // dataPollingFun finishes the run by itself: it computes the LUT, restores the
                    // settings and sets DONE or CANCELED.
                    _dataPollThread = new Thread(new ThreadStart(this.dataPollingFun));
                    _dataPollThread.Start();

					break;

				case LinearisationConfiguration.ModeEnum.TRIGGERED:
					try
					{
						InterfaceBoard.Instance.MeasurementMode = MeasurementModeEnum.TRIGGERED;
						// Triggered mode never runs dataPollingFun, which otherwise clears _tasks,
						// so the list is cleared here before any point can be queued.
						this._tasks.Clear();
						InterfaceBoard.Instance.NewTriggeredMeasurementPointReceived += this.Board_NewTriggeredMeasurementPointReceived;
						InterfaceBoard.Instance.StartRAM();

                        // ReadABI asks for _repetitions × IndexCount points, and the handler's
                        // progress uses the same product as its denominator.
                        _repetitions = Configuration.LeadTrackRepetitions + 1;

						// The continuation turns a faulted read into a CommandResult built from
						// the base exception, so triggeredMeasurementFinished runs whether or not
						// the read succeeded.
						InterfaceBoard.Instance.ReadABI((ushort)(_repetitions * InterfaceBoard.Instance.ActiveConfiguration.Core.IndexCount)).ContinueWith((x) => this.triggeredMeasurementFinished(x.IsFaulted ? new CommandResult(x.Exception.GetBaseException()) : x.Result));
					}
					catch (AssistException e)
					{
						throw e;
					}

					break;

				default:
					// An unknown mode sets CANCELED without starting any capture.
					this.Status = LinearisationStatus.CANCELED;
					return;
			}

			// READY means waiting for the first index; both paths move to ONGOING from here.
			this.Status = LinearisationStatus.READY;
		}

		/// <summary>
		/// Handles one triggered point. Item1 is used as the device count, Item2 as the reference
		/// count, and Item3 is compared with the index-direction markers. The first marked event
		/// fixes the origin, the next event decides the direction and starts ONGOING, and every
		/// ONGOING event is checked and queued as a point.
		/// </summary>
		private void Board_NewTriggeredMeasurementPointReceived(object sender, EventArgs e)
		{
			var eventArgs = e as HIDCommunication.TriggeredMeasurementPointReceivedEventArgs;

			// set start point after first index
			if (this.Status == LinearisationStatus.READY)
			{
				if (this.Configuration.SingleTrackDirection == LinearisationConfiguration.LinearisationDirectionEnum.UNDEFINED)
				{
					// wait for first index
					if (eventArgs.Value.Item3 == (sbyte)InterfaceBoard.FirstIndexDirection.POSITIVE)
					{
						this.Configuration.SingleTrackDirection = LinearisationConfiguration.LinearisationDirectionEnum.POSITIVE;

						// _absRefStartPosition below evaluates to 0 here, because _refStartCount
						// has just been set to the same Item2.
						this._refStartCount = eventArgs.Value.Item2;
						if (InterfaceBoard.Instance.ActiveConfiguration.Core.Target is Scale)
						{
							this._refEncoderRes = InterfaceBoard.Instance.ReferenceEncoderResolution;
						}
						else if (InterfaceBoard.Instance.ActiveConfiguration.Core.Target is Codewheel)
						{
							// For example, a resolution of 3600 gives 0.1 degrees per reference
							// count.
							this._refEncoderRes = 360d / InterfaceBoard.Instance.ReferenceEncoderResolution;
						}

						this._absRefStartPosition = (eventArgs.Value.Item2 - this._refStartCount) * this._refEncoderRes;
						this._indexValue = eventArgs.Value.Item1;
						this._repetition = 0;
						this.Configuration.SingleTrackInvert = false;
						this._dirAvg.Clear();
					}
				}
				else
				{
					// A negative marker on the following event switches to NEGATIVE, starts the
					// repetition at the last period, and moves the origin back by
					// LeadTrackRepetitions periods; otherwise the run stays POSITIVE. Either way
					// this same event falls through to the switch as the first ONGOING point.
					if (eventArgs.Value.Item3 == (sbyte)InterfaceBoard.SecondIndexDirection.NEGATIVE)
					{
						this.Configuration.SingleTrackDirection = LinearisationConfiguration.LinearisationDirectionEnum.NEGATIVE;
						this._repetition = this.Configuration.LeadTrackRepetitions - 1;
						this._absRefStartPosition -= this.Configuration.LeadTrackRepetitions * EncoderManager.Instance.DefaultActiveChip.MemoryMap.ConfigurationRAM.Core.PeriodLength;
					}

					this.Status = LinearisationStatus.ONGOING;
				}
			}

			switch (this.Status)
			{
				case LinearisationStatus.ONGOING:
					// Reference travel since the origin, sign-flipped when inverted, minus the
					// offset. With a scale of 0.5 and 100 counts past the start at offset 0, this
					// gives 50, or -50 when inverted.
					double absRefPos = ((this.Configuration.SingleTrackInvert) ? -1 : 1) * (eventArgs.Value.Item2 - this._refStartCount) * this._refEncoderRes - this._absRefStartPosition;
					
					// Index events count repetitions up in a POSITIVE run and down in a NEGATIVE
					// one.
					if (eventArgs.Value.Item3 == (sbyte)InterfaceBoard.FirstIndexDirection.POSITIVE)
					{
						if (this.Configuration.SingleTrackDirection == LinearisationConfiguration.LinearisationDirectionEnum.POSITIVE)
						{
							this._repetition++;
						}
						else
						{
							this._repetition--;
						}
					}

					int deviceCount;
					// POSITIVE counts up from the first index. NEGATIVE counts down from the
					// total: with 2 repetitions, IndexCount 1000 and 300 counts moved, deviceCount
					// is 1700. A null chip chain makes IndexCount 0 here.
					if (this.Configuration.SingleTrackDirection == LinearisationConfiguration.LinearisationDirectionEnum.POSITIVE)
					{
						deviceCount = eventArgs.Value.Item1 - this._indexValue;
					}
					else
					{
						deviceCount = this.Configuration.LeadTrackRepetitions * (EncoderManager.Instance.DefaultActiveChip?.MemoryMap?.ConfigurationRAM?.Core?.IndexCount ?? 0) - (eventArgs.Value.Item1 - this._indexValue);
					}

					// The checks start from the second ONGOING point, because the first one only
					// seeds the last values.
					if (this._lastTick != 0)
					{
						// check whether the speed is too high
						this._dirAvg.Write(eventArgs.Value.Item2 - this._lastRefCount);
						// Mean of the last ten reference-count deltas; its sign is compared with
						// the chosen direction, taking inversion into account.
						double avgDelta = this._dirAvg.Average();

						// cancel if the direction changes
						if ((!this.Configuration.SingleTrackInvert &&
						    ((this.Configuration.SingleTrackDirection == LinearisationConfiguration.LinearisationDirectionEnum.NEGATIVE && avgDelta > 0) ||
						     (this.Configuration.SingleTrackDirection == LinearisationConfiguration.LinearisationDirectionEnum.POSITIVE && avgDelta < 0))) 
							||
						    (this.Configuration.SingleTrackInvert &&
						     ((this.Configuration.SingleTrackDirection == LinearisationConfiguration.LinearisationDirectionEnum.NEGATIVE && avgDelta < 0) ||
						      (this.Configuration.SingleTrackDirection == LinearisationConfiguration.LinearisationDirectionEnum.POSITIVE && avgDelta > 0))))
						{
							// A disagreement while at most one point is queued is taken to mean
							// the reference counts the other way, so inversion is switched on and
							// absRefPos is recomputed. A disagreement after that fails the run.
							if (this._tasks.Count <= 1)
							{
								// invert when first index is reached back again
								this.Configuration.SingleTrackInvert = true;
								
								absRefPos = ((this.Configuration.SingleTrackInvert) ? -1 : 1) * (eventArgs.Value.Item2 - this._refStartCount) * this._refEncoderRes - this._absRefStartPosition;
							}
							else
							{
								this.Result.Message = $"Direction of linearisation inconsistent. Keep direction one a linearisation has been started.";
								this.Result.Status = ResultStatus.Failed;

								this._cancel();
								// break leaves only the switch, so the progress update below still
								// runs for this event.
								break;
							}
						}

						// check if there was a miss
                        if (!double.IsNaN(this._lastAbsRefPos))
						{
							// Reference movement divided by the expected device movement
							// (PeriodLength / IndexCount per count × count delta). With period
							// 1000, IndexCount 1000 and a delta of 2, a reference move of 7 gives
							// 3.5 > 3 and aborts. A null chip chain makes the ratio null, and the
							// comparison is then false.
							double expectedMoveInCount = Math.Abs(this._lastRefCount - eventArgs.Value.Item2) * this._refEncoderRes;

							double? expectedMoveInCountRatio = expectedMoveInCount / (EncoderManager.Instance.DefaultActiveChip?.MemoryMap?.ConfigurationRAM?.Core?.PeriodLength / EncoderManager.Instance.DefaultActiveChip?.MemoryMap?.ConfigurationRAM?.Core?.IndexCount * Math.Abs(deviceCount - this._lastQuanorixCount));
							
							if (expectedMoveInCountRatio > 3)
							{
								this.Result.Message = "Speed too high for linearisation. Missed point(s) during triggered linearisation. Aborting.";
								this.Result.Status = ResultStatus.Failed;

								this._cancel();
								break;
							}
						}
					}

					// The core configuration converts the device count into display units.
					double quanorixPos = InterfaceBoard.Instance.ActiveConfiguration.Core.CalculateDisplayUnitFromCount(deviceCount);

					// add position
					if(this._lastTick != 0)
					{
						// Points are added only once _lastTick is nonzero, which skips the first
						// ONGOING event.
						this._tasks.Add(addMeasurmentPointAsync(absRefPos, quanorixPos));
					}

					this._lastAbsRefPos = absRefPos;
					this._lastRefCount = eventArgs.Value.Item2;
					this._lastQuanorixCount = deviceCount;
					// Wall-clock ticks; in this handler they are only tested against zero.
					this._lastTick = DateTime.Now.Ticks;

					break;

				default:
					break;
			}

			// Fraction of the expected points: with 3 repetitions, IndexCount 1000 and Item1 1499,
			// this gives 0.5. Abs keeps negative counts positive.
			this.Progress = Math.Abs((double)(eventArgs.Value.Item1 + 1) / (_repetitions * InterfaceBoard.Instance.ActiveConfiguration.Core.IndexCount));

			// finish
			if (this.Progress >= 1)
			{
				// This only moves ONGOING to FINISHING; the capture ends when ReadABI completes
				// and its continuation runs.
				this.stop();
			}
		}

		private void triggeredMeasurementFinished(CommandResult res)
		{
			// Unsubscribing first stops new point tasks from being queued while the existing ones
			// are awaited.
			InterfaceBoard.Instance.NewTriggeredMeasurementPointReceived -= this.Board_NewTriggeredMeasurementPointReceived;

			// wait until all measurement points are added
			Task.WaitAll(this._tasks.ToArray());

			try
			{
				// A missing communicator is only logged; any other exception leaves this
				// continuation.
				InterfaceBoard.Instance.StopEncoder();
			}
			catch (AssistNoCommunicatorException e)
			{
				this.Logger.Warning($"While stopping triggered linearisation: {e}");
			}

			// A capture that ended before all its points came fails the run.
			if (res.Status != ResultStatus.Success && this.Status < LinearisationStatus.CANCELING)
			{
				// This runs only when no cancel is already under way, so a failure message set
				// earlier by the handler is kept.
				this.Result.Message = res.Message;
				this.Result.Status = ResultStatus.Failed;
				this.Status = LinearisationStatus.CANCELING;
			}

			if(this.Status < LinearisationStatus.CANCELING)
			{
				// Verification runs skip writing the LUT and only report a result.
				if (this.Configuration.Goal == LinearisationConfiguration.GoalEnum.NEW_LINEARISATION)
				{
					// calculate lut from measurement points
					EncoderLUT lut = this.CalculateLUT(0, EncoderManager.Instance.DefaultActiveChipIndex);
					// CalculateLUT builds the table from the points the tasks clustered; a null
					// chip chain skips the copy.
					EncoderManager.Instance.DefaultActiveChip?.MemoryMap?.ConfigurationRAM?.LUT.CopyFrom(lut);
				}

				this.Result.Status = ResultStatus.Success;
				this.Status = LinearisationStatus.DONE;
				this.Stop();
			}
			else
			{
				this.Status = LinearisationStatus.CANCELED;
				this.Stop();
			}
		}

		private void stop()
		{
			// Statuses other than ONGOING are left as they are, so repeated calls do nothing more.
			// FINISHING ends the polling loop.
			if (this.Status == LinearisationStatus.ONGOING)
			{
				this.Status = LinearisationStatus.FINISHING;
			}
		}

		/// <summary>
		/// Cancels this instance.
		/// </summary>
		public override void Cancel()
		{
			// With no board instance, neither the message nor the status changes.
			if (InterfaceBoard.Instance != null)
			{
				this.Result.Message = "Linearisation Aborted.";

				this._cancel();
			}
		}

		private void _cancel()
		{
			// Setting CANCELING first ends the polling loop, whose condition is Status <
			// FINISHING. The thread is joined before the encoder is stopped, and CANCELED is set
			// last.
			this.Status = LinearisationStatus.CANCELING;

			if (this._dataPollThread != null)
			{
				this._dataPollThread.Join();
			}

			InterfaceBoard.Instance.StopEncoder();

			this.Status = LinearisationStatus.CANCELED;
		}

		/// <summary>
		/// Adds the measurment point asynchronously
		/// </summary>
		/// <param name="refPos">The reference position.</param>
		/// <param name="quanorixPos">The quanorix position.</param>
		/// <returns>Task</returns>
		private async Task addMeasurmentPointAsync(double refPos, double quanorixPos)
		{
			// Builds the point on the thread pool. Concurrent tasks write the shared
			// _traveledDistance and Progress and call clusterMeasurementPoint.
			await Task.Factory.StartNew(() =>
			{
				LinearisationMeasurementPoint m = new LinearisationMeasurementPoint(refPos, quanorixPos);

				// POSITIVE uses the distance from zero. NEGATIVE uses the distance from the far
				// end: with 2 repetitions of period 360 and a position of 300, it gives |720 -
				// 300| = 420.
				if (this.Configuration.SingleTrackDirection == LinearisationConfiguration.LinearisationDirectionEnum.POSITIVE)
				{
					this._traveledDistance = Math.Abs(m.QuanorixPosition);
				}
				else
				{
					this._traveledDistance = Math.Abs(this._repetitions * InterfaceBoard.Instance.ActiveConfiguration.Core.PeriodLength - m.QuanorixPosition);
				}

				double maxTravelDistance = this._repetitions * InterfaceBoard.Instance.ActiveConfiguration.Core.PeriodLength;

				// Only continuous mode finishes on distance. When progress reaches 1, the run is
				// stopped and this last point is not clustered; triggered progress comes from the
				// handler.
				if (this.Configuration.Mode == LinearisationConfiguration.ModeEnum.CONTINUOUS)
				{
					this.Progress = this._traveledDistance / maxTravelDistance;

					// finish
					if (this.Progress >= 1)
					{
						this.stop();

						return;
					}
				}

				this.clusterMeasurementPoint(m, 0);
			});
		}

		/// <summary>
		/// Continuous-mode worker. About every 10 ms it reads one measurement, synthesises index
		/// counts when no index is connected, finds the direction from the first movement, waits
		/// for an index to set the reference origin, and then queues checked points. After the loop
		/// it waits for the tasks, stops the encoder, restores the saved settings, and either
		/// computes the LUT and speed verdict or marks the run CANCELED.
		/// </summary>
		private void dataPollingFun()
		{
			this._firstTick = 0;
			this._lastTick = 0;
			this._indexValue = 0;
			this._tasks.Clear();
			this._dirAvg.Clear();
			
			// int.MinValue means no sample has been seen yet.
			int firstABCount = int.MinValue;
			int lastABCount = int.MinValue;

			this.Configuration.SingleTrackInvert = false;

			// 10 x 10ms
			CircularBuffer<double> avgMissingCalc = new CircularBuffer<double>(DIRnSPEED_FILTER_SIZE);
			CircularBuffer<double> avgMissingDT = new CircularBuffer<double>(DIRnSPEED_FILTER_SIZE);

			// Distinct reference counts seen while the device moved only a little; at least 5 are
			// needed before a direction is accepted.
			List<double> refCounterFilter = new List<double>();


            Stopwatch timeOutWatch = new Stopwatch();
            Stopwatch nextMeasurementWatch = new Stopwatch();
            // True until the first pass through the no-index block, which forces the index counter
            // to 0 on that first synthetic sample.
            bool trackConfig = true;

			// sleep the safest time before one gets overwritten
			Thread.Sleep((int) Math.Floor(Math.Max(30000, 30000 * (this.Result.SingleTrackConfiguration.Core.Resolution.Option - 8)) / this.Result.SingleTrackConfiguration.Core.MaxSpeed.MaxFrequency));

            timeOutWatch.Start();

			// Every CANCELING assignment below is followed by continue, and this test then ends
			// the loop.
			while (this.Status < LinearisationStatus.FINISHING)
			{
				// Without a board or an active configuration, the iteration body is skipped.
				if (InterfaceBoard.Instance?.ActiveConfiguration != null)
				{
                    nextMeasurementWatch.Restart();

					CounterResult readResult = InterfaceBoard.Instance.ReadSingleMeasurement() as CounterResult;

                    
                    // Makes the AB count relative to the initial position, modulo IndexCount; the
                    // C# % operator keeps the sign of the dividend. With IndexCount 1000 and a
                    // start of 250, a raw 1300 gives 50 in POSITIVE mode, and a raw 100 gives -150
                    // in NEGATIVE mode.
                    if (this.Configuration.IndexConnection == LinearisationConfiguration.IndexConnectionEnum.NOT_CONNECTED && this.Configuration.SingleTrackDirection != LinearisationConfiguration.LinearisationDirectionEnum.UNDEFINED)
					{
						// check index
						if (this.Configuration.SingleTrackDirection == LinearisationConfiguration.LinearisationDirectionEnum.POSITIVE)
						{
							readResult.ABCounter = (readResult.ABCounter - this._quanorixNoIndexStartCount) % InterfaceBoard.Instance.ActiveConfiguration.Core.IndexCount;
						}
						else
						{
							readResult.ABCounter = (readResult.ABCounter - (this._quanorixNoIndexStartCount + InterfaceBoard.Instance.ActiveConfiguration.Core.IndexCount)) % InterfaceBoard.Instance.ActiveConfiguration.Core.IndexCount;
						}

						// overrule the index count
						if(lastABCount > int.MinValue && this.Configuration.SingleTrackDirection != LinearisationConfiguration.LinearisationDirectionEnum.UNDEFINED && !trackConfig)
						{
							if(readResult.ABCounter - lastABCount < -InterfaceBoard.Instance.ActiveConfiguration.Core.IndexCount / 2)
							{
								readResult.IndexCounter = (short)(this._indexValue + 1);
							}
							else if(readResult.ABCounter - lastABCount > InterfaceBoard.Instance.ActiveConfiguration.Core.IndexCount / 2)
							{
								readResult.IndexCounter = (short)(this._indexValue - 1);
							}
						}
						else
						{
							readResult.IndexCounter = 0;
							this._indexValue = 0;
						}

						trackConfig = false;
					}

					// measure direction
					if (this.Configuration.SingleTrackDirection == LinearisationConfiguration.LinearisationDirectionEnum.UNDEFINED)
					{
						if (readResult is CounterRefResult res)
						{
							if (firstABCount == int.MinValue)
							{
								firstABCount = readResult.ABCounter;
							}

							int indexCount = InterfaceBoard.Instance.ActiveConfiguration.Core.IndexCount;

							// Folds the AB count to a signed offset from the first sample in the
							// range -IndexCount/2 to IndexCount/2; with IndexCount 1000, counts 10
							// then 995 give -15, and counts 995 then 10 give 15.
							int movement = (readResult.ABCounter - firstABCount).ModToSigned(indexCount);
							int movementAbs = Math.Abs(movement);

							if (refCounterFilter.Count < 10 && movementAbs < indexCount / 2 || movementAbs < indexCount / 16)
							{
								if (!refCounterFilter.Contains(res.ABCounterRef))
								{
									refCounterFilter.Add(res.ABCounterRef);
								}
							}
							else
							{
								// Fewer than 5 distinct reference counts across that movement
								// cancels the run.
								if (refCounterFilter.Count < 5)
								{
									this.Result.Message = "Movement too fast or resolution of the reference encoder too low for reliable linearization";
									this.Result.Status = ResultStatus.Failed;
									this.Status = LinearisationStatus.CANCELING;
									continue;
								}

								// Inversion applies when the reference fell by more than half the
								// sample count: with 8 samples, going from 100 to 95 gives -5 <
								// -4.
								if (movement > 0)
								{
									this.Configuration.SingleTrackDirection = LinearisationConfiguration.LinearisationDirectionEnum.POSITIVE;
									this._repetition = 0;

									// detect increasing or decreasing reference counter for inverting
									this.Configuration.SingleTrackInvert = refCounterFilter[refCounterFilter.Count - 1] - refCounterFilter[0] < -refCounterFilter.Count / 2;
								}
								else if (movement < 0)
								{
									this.Configuration.SingleTrackDirection = LinearisationConfiguration.LinearisationDirectionEnum.NEGATIVE;
									// A NEGATIVE run starts its repetition at the far end and
									// counts down.
									this._repetition = this.Configuration.LeadTrackRepetitions * InterfaceBoard.Instance.ActiveConfiguration.Core.IndexesPerPeriod;

									// detect increasing or decreasing reference counter for inverting
									this.Configuration.SingleTrackInvert = refCounterFilter[refCounterFilter.Count - 1] - refCounterFilter[0] > refCounterFilter.Count / 2;
								}
							}
						}
					}
					else
					{
						// check if we have an index at all
						if (this.Configuration.IndexConnection == LinearisationConfiguration.IndexConnectionEnum.CONNECTED && Math.Abs(readResult.ABCounter) > InterfaceBoard.Instance.ActiveConfiguration.Core.IndexCount)
						{
							this.Result.Message = "No index was found. Connect the index signal or use the \"Not connected\" option in the configuration.";
							this.Result.Status = ResultStatus.Failed;

							this.Status = LinearisationStatus.CANCELING;
							continue;
						}

						// ResetUponIndex
						if (InterfaceBoard.Instance.ResetUponIndex || this.Configuration.IndexConnection == LinearisationConfiguration.IndexConnectionEnum.NOT_CONNECTED)
						{
							// has the device passed an index?
							if (readResult.IndexCounter != this._indexValue)
							{
								// update index
								this._indexValue = readResult.IndexCounter;

								if (readResult is CounterRefResult refResult)
								{
									// first index
									if (this.Status == LinearisationStatus.READY)
									{
										if (InterfaceBoard.Instance.ActiveConfiguration.Core.Target is Scale)
										{
											// _absRefStartPosition equals the reference position at the index for distance to coded scales
											this._absRefStartPosition = refResult.ABCounterRef * InterfaceBoard.Instance.ReferenceEncoderResolution;
										}
										else if (InterfaceBoard.Instance.ActiveConfiguration.Core.Target is Codewheel)
										{
											// _absRefStartPosition equals the reference position at the index for angular coded wheels
											this._absRefStartPosition = refResult.ABCounterRef * 360d / InterfaceBoard.Instance.ReferenceEncoderResolution;
										}

										// the count at the index is the nearest one to zero
										int indexCount = InterfaceBoard.Instance.ActiveConfiguration.Core.IndexCount;
										// Folds the AB count to the value nearest zero: with
										// IndexCount 1000, 990 becomes -10, -995 becomes 5, and
										// 300 stays 300.
										int indexABCounterValue = readResult.ABCounter < -indexCount / 2 ? readResult.ABCounter + indexCount : readResult.ABCounter > indexCount / 2 ? readResult.ABCounter - indexCount : readResult.ABCounter;
										// Moves the origin to the point where the device count is
										// zero, using the sign given by inversion.
										this._absRefStartPosition += ((this.Configuration.SingleTrackInvert) ? 1 : -1) * InterfaceBoard.Instance.ActiveConfiguration.Core.CalculateDisplayUnitFromCount(indexABCounterValue);

										if (this.Configuration.SingleTrackDirection == LinearisationConfiguration.LinearisationDirectionEnum.POSITIVE)
										{
											// Shifts the origin by half a count, with opposite
											// signs for the two directions.
											this._absRefStartPosition -= ((this.Configuration.SingleTrackInvert) ? 1 : -1) * InterfaceBoard.Instance.ActiveConfiguration.Core.CalculateDisplayUnitFromCount(1) / 2d;
										}
										else
										{
											this._absRefStartPosition += ((this.Configuration.SingleTrackInvert) ? 1 : -1) * InterfaceBoard.Instance.ActiveConfiguration.Core.CalculateDisplayUnitFromCount(1) / 2d;
										}

										if (this.Configuration.SingleTrackDirection == LinearisationConfiguration.LinearisationDirectionEnum.NEGATIVE)
										{
											// first point starts at the last repetition, moving in the negative direction
											this._absRefStartPosition += ((this.Configuration.SingleTrackInvert) ? 1 : -1) * this.Configuration.LeadTrackRepetitions * InterfaceBoard.Instance.ActiveConfiguration.Core.PeriodLength;
										}

										// Starting from 0 means a first absRefPos of exactly 0 is
										// not queued as a point.
										this._lastAbsRefPos = 0;

										// Keeps deviceCount consistent with the fold above: with
										// AB -995, the repetition becomes 1 and deviceCount is
										// 1000 - 995 = 5.
										if(readResult.ABCounter < -indexCount / 2)
										{
											this._repetition++;
										}
										else if(readResult.ABCounter > indexCount / 2)
										{
											this._repetition--;
										}

										this.Status = LinearisationStatus.ONGOING;
									}
									// repetition was missed, adapt the repetition to the needs
									else if (readResult.ABCounter - lastABCount < -InterfaceBoard.Instance.ActiveConfiguration.Core.IndexCount / 2)
									{
										this._repetition++;
									}
									else if (readResult.ABCounter - lastABCount > InterfaceBoard.Instance.ActiveConfiguration.Core.IndexCount / 2)
									{
										this._repetition--;
									}
								}
							}
						}
						else
						{
							// This is thrown on the polling thread and leaves dataPollingFun
							// before the cleanup after the loop.
							throw new AssistException("Automatic linearisation needs ResetUponIndex to be set when the Index is connected.");
						}

						if (this.Status == LinearisationStatus.ONGOING)
						{
							double absRefPos = 0;

							if (readResult is CounterRefResult res)
							{
								// If the result carries no reference count, absRefPos stays 0.
								if (InterfaceBoard.Instance.ActiveConfiguration.Core.Target is Scale)
								{
									// absRefPos is the absolute reference position of the coded scale with a start position at the first index
									absRefPos = ((this.Configuration.SingleTrackInvert) ? -1 : 1) * (res.ABCounterRef * InterfaceBoard.Instance.ReferenceEncoderResolution - this._absRefStartPosition);
								}
								else if (InterfaceBoard.Instance.ActiveConfiguration.Core.Target is Codewheel)
								{
									// absRefPos is the angular reference position in degree of the coded wheel starting with 0 at the first index
									absRefPos = ((this.Configuration.SingleTrackInvert) ? -1 : 1) * (res.ABCounterRef * 360d / InterfaceBoard.Instance.ReferenceEncoderResolution - this._absRefStartPosition);
								}
							}

							// For example, repetition 2, IndexCount 1000 and AB 37 give a
							// deviceCount of 2037.
							int deviceCount = this._repetition * InterfaceBoard.Instance.ActiveConfiguration.Core.IndexCount + readResult.ABCounter;
							double quanorixPos = 0;
							
							// measure the speed
							if (this._lastTick != 0)
							{
								// Averages the count deltas; the threshold max(0, Option - 9)
								// allows small backward jitter (Option 12 gives 3). The check
								// starts only once ten deltas have been collected.
								this._dirAvg.Write(deviceCount - this._lastQuanorixCount);
								int dirAvgThreshold = Math.Max(0, InterfaceBoard.Instance.ActiveConfiguration.Core.Resolution.Option - 9);

								if (this._dirAvg.Count == DIRnSPEED_FILTER_SIZE && this.Configuration.SingleTrackDirection == LinearisationConfiguration.LinearisationDirectionEnum.NEGATIVE && this._dirAvg.Average() > dirAvgThreshold)
								{
									this.Result.Message = $"Direction of linearisation inconsistent. Keep direction once a linearisation has been started.";
									this.Result.Status = ResultStatus.Failed;

									this.Status = LinearisationStatus.CANCELING;
									continue;
								}
								else if (this._dirAvg.Count == DIRnSPEED_FILTER_SIZE && this.Configuration.SingleTrackDirection == LinearisationConfiguration.LinearisationDirectionEnum.POSITIVE && this._dirAvg.Average() < -dirAvgThreshold)
								{
									this.Result.Message = $"Direction of linearisation inconsistent. Keep direction once a linearisation has been started.";
									this.Result.Status = ResultStatus.Failed;

									this.Status = LinearisationStatus.CANCELING;
									continue;
								}

								// calculate the time intervall
								if (this._lastTick != 0 && !double.IsNaN(this._lastAbsRefPos))
								{
									avgMissingCalc.Write(Math.Abs(this._lastQuanorixCount - deviceCount));
									avgMissingDT.Write((double)(readResult.TimeStamp.Ticks - this._lastTick) / TimeSpan.TicksPerSecond);
								}
							}

							this._lastQuanorixCount = deviceCount;
							// Uses the sample's own timestamp, which the final speed check relies
							// on.
							this._lastTick = readResult.TimeStamp.Ticks;

							if (this._firstTick == 0)
							{
								this._firstTick = readResult.TimeStamp.Ticks;
							}

							quanorixPos = InterfaceBoard.Instance.ActiveConfiguration.Core.CalculateDisplayUnitFromCount(deviceCount);

							// filter points for continouus mode
							if (this.Configuration.Mode == LinearisationConfiguration.ModeEnum.CONTINUOUS && this.MeasurementClusters.Count == 0 && quanorixPos == 0)
							{
								this._lastAbsRefPos = absRefPos;
								continue;
							}

							// if absolute position did not change, do not add a point
							if (!(absRefPos.Equals(this._lastAbsRefPos)))
							{
								// add or cluster the measurement point
								this._lastAbsRefPos = absRefPos;

								this._tasks.Add(this.addMeasurmentPointAsync(absRefPos, quanorixPos));
							}
						}

                    }

					// lastABCount feeds the wrap detection. The sleep keeps a cadence of about 10
					// ms: a 3 ms read sleeps 7 ms, and a read over 10 ms sleeps 0.
					lastABCount = readResult.ABCounter;
                    nextMeasurementWatch.Stop();
                    Thread.Sleep((int)Math.Max(0,(10-nextMeasurementWatch.Elapsed.TotalMilliseconds)));
                }

            }


            // wait until last entry if fished
            if (!Task.WaitAll(this._tasks.ToArray(), 2000))
			{
				this.Result.Status = ResultStatus.Failed;
				this.Status = LinearisationStatus.CANCELING;

				this.Result.Message = "Failed to wait for all tasks. Canceling measurement.";
			}

			timeOutWatch.Stop();

            // The saved settings are restored whether the run finished or was canceled.
            if (InterfaceBoard.Instance != null)
			{
				InterfaceBoard.Instance.StopEncoder();
				InterfaceBoard.Instance.ResetUponIndex = this._oldResetUponIndex;
				EncoderManager.Instance.DefaultActiveChip.MemoryMap.RAMConfigEntries[0x11].RAMData = this._oldIndexPosition[0];
				EncoderManager.Instance.DefaultActiveChip.MemoryMap.RAMConfigEntries[0x12].RAMData = this._oldIndexPosition[1];

				// reset error setting
				EncoderManager.Instance.DefaultActiveChip.MemoryMap.RAMConfigEntries[6].RAMData = 0b1111_1111;

				if (this.Status != LinearisationStatus.CANCELING)
				{
					if (this.Configuration.Goal == LinearisationConfiguration.GoalEnum.NEW_LINEARISATION)
					{
						// calculate lut from measurement points
						EncoderLUT lut = this.CalculateLUT(0, EncoderManager.Instance.DefaultActiveChipIndex);
						EncoderManager.Instance.DefaultActiveChip?.MemoryMap?.ConfigurationRAM?.LUT.CopyFrom(lut);
						// The LUT is copied both to the chip's RAM configuration and to the
						// result's configuration.
						this.Result.SingleTrackConfiguration.LUT.CopyFrom(lut);

						if(lut.LutSaturatedAtLinearization)
						{
							this.Result.Status = ResultStatus.Warning;
							this.Result.Message = "The required linearization correction exceeded the maximum possible correction of +/-45°. Saturated to +/-45°. \nPlease verify the remaining non-linearity using the \"Validate RAM LUT\" function.";
						}
						else
						{
							this.Result.Status = ResultStatus.Success;
						}
					}

					// check if speed was too high
					double travelTime = (this._lastTick - this._firstTick) / (double)TimeSpan.TicksPerSecond;
					if (this._traveledDistance / travelTime > InterfaceBoard.Instance.ActiveConfiguration.Core.MaxSpeed.MaxFrequency * InterfaceBoard.Instance.ActiveConfiguration.Core.PeriodLength / 60)
					{
						this.Result.Status = ResultStatus.Warning;
						this.Result.Message = $"The speed during the linearisation is {(this._traveledDistance / travelTime) / (InterfaceBoard.Instance.ActiveConfiguration.Core.MaxSpeed.MaxFrequency * InterfaceBoard.Instance.ActiveConfiguration.Core.PeriodLength / 60):F1} times too fast to guarantee optimal accuracy.\nPlease change the BB setting of the sensor or reduce the linearisation speed.";
					}
					else if (this.Result.Status != ResultStatus.Warning)
					{
						this.Result.Status = ResultStatus.Success;
					}

					this.Status = LinearisationStatus.DONE;
				}
				else
				{
					this.Status = LinearisationStatus.CANCELED;
				}
			}
		}

		/// <summary>
		/// Switches to DAQ mode and averages 100 ADC positions taken twice, 100 ms apart. If the
		/// two averages differ by more than max(hallLutSize / 2, 64), it retries once with a longer
		/// sleep and more reads. A second failure cancels the run and returns 0.
		/// </summary>
		private int GetInitialPosition()
		{
			List<int> position1 = new List<int>();
			List<int> position2 = new List<int>();

			InterfaceBoard.Instance.MeasurementMode = MeasurementModeEnum.DAQ;
			InterfaceBoard.Instance.StartRAM();

			// sleep the safest time before one gets overwritten
			int sleepTime = (int)Math.Floor(Math.Max(30000, 30000 * (this.Result.SingleTrackConfiguration.Core.Resolution.Option - 8)) / this.Result.SingleTrackConfiguration.Core.MaxSpeed.MaxFrequency);

			// For example, a CPP of 64 gives 256. The mean of the two averages divided by this is
			// the angle, and the method returns IndexCount - angle, rounded: 1000 - 12.4 gives
			// 988.
			int hallLutSize = 16384 / this.Result.SingleTrackConfiguration.Core.Resolution.CPP;
			int originalReadCount = 100;
			int readCount = originalReadCount;
			bool retry = false;

			double result1;
			double result2;

			do
			{
				position1.Clear();
				position2.Clear();

				// first position
				Thread.Sleep(sleepTime);
				for (int i = 0; i < readCount; i++)
				{
					EncoderPositionResult res = InterfaceBoard.Instance.ReadADC();
					position1.Add(res.EncoderPosition);
				}

				// second position
				Thread.Sleep(100);

				for (int i = 0; i < readCount; i++)
				{
					EncoderPositionResult res = InterfaceBoard.Instance.ReadADC();
					position2.Add(res.EncoderPosition);
				}

				// check whether they did not flow around
				if(position1.Max() - position1.Min() > 32767)
				{
					List<int> tempPos1 = new List<int>();

					foreach (int pos in position1)
					{
						tempPos1.Add((pos + 32768) % 65536 - 32768);
					}

					double signedAverage1 = tempPos1.Average();

					result1 = (signedAverage1 < 0) ? signedAverage1 + 65536 : signedAverage1;
				}
				else
				{
					result1 = position1.Average();
				}

				if (position2.Max() - position2.Min() > 32767)
				{
					List<int> tempPos2 = new List<int>();

					foreach (int pos in position2)
					{
						tempPos2.Add((pos + 32768) % 65536 - 32768);
					}

					double signedAverage2 = tempPos2.Average();
					result2 = (signedAverage2 < 0) ? signedAverage2 + 65536 : signedAverage2;
				}
				else
				{
					result2 = position2.Average();
				}

				double movement = Math.Abs(result1 - result2);
				// For example, a hallLutSize of 256 allows a movement of 128.
				double speed = Math.Max(hallLutSize / 2, 64);

				// position change probably too fast: reduce the input time
				if (movement > speed)
				{
					if (!retry)
					{
						// Doubles the sleep for each multiple of the limit, capped at 15000 ms: 60
						// ms with a movement of 256 against 128 gives 240 ms. The read count
						// becomes max(100, 100 × (Option - 8)).
						sleepTime = (int)Math.Min(sleepTime * Math.Pow(2, movement / speed), 15000);
						readCount = Math.Max(100, 100 * (this.Result.SingleTrackConfiguration.Core.Resolution.Option - 8));
						retry = true;
					}
					else
					{
						this.Result.Status = ResultStatus.Failed;
						this.Result.Message = "The encoder was moving during the acquisition of the inital position. The initial position could not be determined. Do not move the encoder until the encoder status is \"Ready\".";

						this._cancel();
						return 0;
					}
				}
				else
				{
					retry = false;
				}
			}
			while (retry);

			// Using Simple Chopping
			double angle = (result1 + result2) / 2 / hallLutSize;

			// use first position where former index was
			return (int)Math.Round(InterfaceBoard.Instance.ActiveConfiguration.Core.IndexCount - angle);
		}
	}
}
