/*
 * Runs an automatic linearisation of a two-track target on a background thread. Each track is
 * measured against the other: in the first pass the incremental track, scaled by the track ratio,
 * is the reference for the spiral track; in the second pass the corrected spiral track is the
 * reference for the incremental track. Start prepares the hardware and launches dataPollingFun.
 * That thread detects each track's direction, captures a start reference and unwraps period
 * counts. It queues measurement points through addMeasurementPointAsync, which raises Progress and
 * calls stop() once the expected travel is covered. Status is shared by all methods: it drives the
 * polling loop, and Cancel uses it to end the run and then joins the thread.
 */
using Quanorix.API.Definitions;
using Quanorix.API.Exceptions;
using Quanorix.API.Hardware;
using Quanorix.API.Product;
using Quanorix.API.Results;
using LMDotNet;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Quanorix.API.Linearisation
{
/// <summary>
/// Automatic two-track calibration built on LinearisationBase, whose clusters, results, fit
/// parameters and CalculateLUT it fills and calls.
/// </summary>
public class AutoCalibration:LinearisationBase
{
    public AutoCalibration()
    {
    }

    /// <summary>
    /// Track whose lookup table is computed in the first pass. It is read live from the active
    /// target on every access.
    /// </summary>
    private int _spiralIndex => EncoderManager.Instance.ActiveProduct.ActiveTarget.SpiralTrackIndex;
    /// <summary>
    /// The other track of the pair. Only indices 0 and 1 are handled, so with the spiral at 0 this
    /// is 1, and otherwise it is 0.
    /// </summary>
    private int _incIndex => _spiralIndex == 0? 1: 0;
    /// <summary>
    /// Factor that converts incremental-track counts into spiral-track counts when dividing, and
    /// the reverse when multiplying. With the spiral at 0 and TrackRatio1Div0 = 4, the result is 4,
    /// and incremental 131072 maps to spiral 32768.
    /// </summary>
    private double _incToSpiralRatio
    {
        get
        {
            if (_spiralIndex == 0)
            {
                return EncoderManager.Instance.ActiveProduct.ActiveTarget.TrackRatio1Div0;
            }
            return 1/EncoderManager.Instance.ActiveProduct.ActiveTarget.TrackRatio1Div0;
        }
    }
    
    /// <summary>
    /// Raw counts per signal period. Raw readings wrap at this value, so the unwrapping code and
    /// the direction code use POSRES/2 and POSRES/16 as thresholds.
    /// </summary>
    static int POSRES = 65536;
    /// <summary>
    /// Lead-track repetitions copied from the configuration at Start. They set the expected travel
    /// for Progress and for the speed check.
    /// </summary>
    private int _repetitions;
    /// <summary>
    /// Pending measurement-point tasks from both passes. They are all awaited with a 2 s timeout
    /// before each set of tables is computed.
    /// </summary>
    private List<Task> _tasks = new List<Task>();

    /// <summary>
    /// Period count per chip at which unwrapping starts. It is 0 for a positive direction, or a
    /// value taken from the repetitions for a negative one, so a negative run counts down from
    /// there.
    /// </summary>
    private List<int> _numberOfStartPeriod = new List<int>();
    /// <summary>
    /// Offset that makes the scaled incremental position equal the spiral position at the start
    /// sample. It stays NaN until the reference is captured, and it being non-NaN is what moves
    /// Status to ONGOING.
    /// </summary>
    private double _incAsRefStartValue = double.NaN;
    /// <summary>
    /// Second-pass counterpart of _incAsRefStartValue, with the roles of the tracks swapped.
    /// </summary>
    private double _spiralAsRefStartValue = double.NaN;
    /// <summary>
    /// Raw per-sample readings of both tracks. The first entry is the start point for direction
    /// detection, and the list is cleared once when the reference capture restarts.
    /// </summary>
    private List<(int Inc, int Spiral)> _rawADCData = new List<(int, int)>();
    /// <summary>
    /// Pairs of the raw incremental reading and the spiral reading. The spiral value is corrected
    /// by the fitted first-pass table for a new linearisation, or left raw for a verification. This
    /// list feeds the second pass.
    /// </summary>
    private List<(int, double)> _linADCData = new List<(int, double)>();
    /// <summary>
    /// Corrected incremental and corrected spiral positions. They are used only for the zero-offset
    /// fit on a PIC module.
    /// </summary>
    private List<(double IncPosition, double SpiralPosition)> _trackSyncADCData = new List<(double, double )>();

    /// <summary>
    /// Thread running dataPollingFun. Cancel joins it, so Cancel blocks until the thread has
    /// finished its work.
    /// </summary>
    private System.Threading.Thread _dataPollThread;

    /// <summary>
    /// Timestamps of the first and the latest sample taken after all directions were known. They
    /// give the run duration for the speed warning.
    /// </summary>
    private long _lastTick;
    private long _firstTick;

    /// <summary>
    /// Only the NEW_LINEARISATION and VERIFICATION goals do any work. For any other goal, Status
    /// stays STARTING and no thread is started.
    /// </summary>
    public override void Start()
    {
        Status = LinearisationStatus.STARTING;
        // Clusters from a previous run are discarded so that only this run's points reach
        // CalculateLUT.
        foreach (var clusters in AllTracksMeasurementClusters)
        {
            clusters.Clear();
        }
        
        switch (Configuration.Goal)
        {
            case LinearisationConfiguration.GoalEnum.NEW_LINEARISATION:
                // A new linearisation must measure uncorrected signals, so each chip's RAM table
                // is reset to an empty one. The copy is skipped when the table already equals the
                // empty one.
                var emptyLut = new EncoderLUT(ConfigurationLocation.RAM);
                foreach (var chip in EncoderManager.Instance.ActiveProduct.Chips)
                {
                    if (!chip.MemoryMap.ConfigurationRAM.LUT.Equals(emptyLut))
                    {
                        chip.MemoryMap.ConfigurationRAM.LUT.CopyFrom(emptyLut);
                    }
                }
                goto case LinearisationConfiguration.GoalEnum.VERIFICATION;// no break
            case LinearisationConfiguration.GoalEnum.VERIFICATION:
                
                // Every direction is reset to UNDEFINED, which makes the polling thread detect the
                // directions again before any point is recorded.
                for (int i = 0; i < Configuration.TrackDirection.Count; i++)
                {
                    Configuration.TrackDirection[i] = LinearisationConfiguration.LinearisationDirectionEnum.UNDEFINED;
                }
                // Only AUTOCALIB mode is handled here. Other modes end as CANCELED before the
                // board is touched, although the LUT reset above has already happened.
                if (Configuration.Mode != LinearisationConfiguration.ModeEnum.AUTOCALIB)
                {
                    Status = LinearisationStatus.CANCELED;
                    return;
                }

                // A PIC module is read in DAQ mode and other boards in NORMAL mode. dataPollingFun
                // sets NORMAL again when it ends.
                if (!InterfaceBoard.Instance.IsPicModule)
                {
                    InterfaceBoard.Instance.MeasurementMode = MeasurementModeEnum.NORMAL;
                }
                else
                {
                    InterfaceBoard.Instance.MeasurementMode = MeasurementModeEnum.DAQ;
                }

                _repetitions = Configuration.LeadTrackRepetitions;
                try
                {
                    // The 500 ms pause after StartRAM comes before polling begins. A board error
                    // is logged and passed on, and in that case no thread is started.
                    InterfaceBoard.Instance.StartRAM();
                    System.Threading.Thread.Sleep(500);
                }
                catch (AssistException ex)
                {
                    Logger.Error(ex);
                    throw ex;
                }
                // The thread is started before Status becomes READY. The polling loop also runs
                // while Status is STARTING, because it continues as long as Status compares at or
                // below ONGOING.
                _dataPollThread = new System.Threading.Thread(new ThreadStart(this.dataPollingFun));
               _dataPollThread.Start();
                Status = LinearisationStatus.READY;
            break;
        }
    }

    /// <summary>
    /// Cancelling does nothing when there is no interface board instance.
    /// </summary>
    public override void Cancel()
    {
        if (InterfaceBoard.Instance != null)
        {
            Result.Message = "Linearisation Aborted.";
            _cancel();
        }
    }

    /// <summary>
    /// Setting CANCELING ends the polling loop. Join then waits for the thread's clean-up, which
    /// also stops the encoder, before StopEncoder is called here and Status becomes CANCELED.
    /// </summary>
    private void _cancel()
    {
        Status = LinearisationStatus.CANCELING;

        if(_dataPollThread != null)
        {
            _dataPollThread.Join();
        }

        InterfaceBoard.Instance.StopEncoder();
        Status = LinearisationStatus.CANCELED;
    }

    /// <summary>
    /// Runs on a thread-pool task, so several points can be processed at once. The returned task is
    /// stored in _tasks by the caller.
    /// </summary>
    private async Task addMeasurementPointAsync(double refPos, double quanorixPos, double startQuanorixPos, int trackIndex)
    {
        await Task.Factory.StartNew(() =>
        {
            {
                var measurementPoint = new LinearisationMeasurementPoint(refPos, quanorixPos);

                // The progress cut-off applies only while ONGOING. In the second pass Status has
                // already left ONGOING, so every point is clustered there.
                if (Status == LinearisationStatus.ONGOING)
                {
                    var movement = Math.Abs(measurementPoint.QuanorixPosition - startQuanorixPos);
                    // Progress is the travel from the start position divided by repetitions times
                    // period length. For example, 10 repetitions of length 2 give 20, and a
                    // movement of 15 gives 0.75.
                    var expectedMovement = _repetitions * InterfaceBoard.Instance.ActiveConfiguration.Core.PeriodLength;
                    if (Configuration.Mode == LinearisationConfiguration.ModeEnum.AUTOCALIB)
                    {
                        Progress = movement / expectedMovement;
                        // Reaching full travel ends the measurement through stop(), and the point
                        // that reached it is discarded rather than clustered.
                        if(Progress >= 1.0)
                        {
                            stop();
                            return;
                        }
                    }
                }
                // The point is sorted into the clusters of the given track, which CalculateLUT
                // later reads for that track.
                clusterMeasurementPoint(measurementPoint, trackIndex);
            }
        });
    }

    /// <summary>
    /// Only the ONGOING state moves to FINISHING, so a CANCELING set by Cancel or by a failure is
    /// never overwritten here.
    /// </summary>
    private void stop()
    {
        if (Status == LinearisationStatus.ONGOING)
        {
            Status = LinearisationStatus.FINISHING;
        }
    }


    /// <summary>
    /// Body of the polling thread. A loop samples both tracks every 1 ms, detects directions and
    /// captures the reference while READY, and queues first-pass points while ONGOING. After the
    /// loop it waits for the tasks, computes and writes the spiral table, replays the stored
    /// samples as the second pass for the incremental table, fits the PIC zero offset and
    /// eccentricity, and checks the speed.
    /// </summary>
    private void dataPollingFun()
    {
        _rawADCData.Clear();
        _linADCData.Clear();
        _trackSyncADCData.Clear();

        _tasks.Clear();
        // A previous run's start values and period counts are not carried into this one.
        _numberOfStartPeriod.Clear();
        _incAsRefStartValue = double.NaN;
        _firstTick = 0;
        double spiralStartPos = 0.0;
        double incStartPos = 0.0;
        List<int> startPeriods = new List<int>();
        // Each chip starts non-inverted with period count 0 until its direction is known.
        for (int i = 0; i < EncoderManager.Instance.ActiveProduct.NumberOfChips; i++)
        {
            Configuration.TrackInvert[i] = false;
            _numberOfStartPeriod.Add(0);
        }

        double refPos = 0, quanorixPos = 0;

        int numberOfChips = EncoderManager.Instance.ActiveProduct.NumberOfChips;

        // The settling wait in milliseconds is max(30000, 30000·(resolution option − 8)) divided
        // by the maximum frequency, then floored. For example, option 10 and frequency 1000 give
        // 60000/1000 = 60 ms.
        Thread.Sleep((int)Math.Floor(Math.Max(30000, 30000 * (Result.SingleTrackConfiguration.Core.Resolution.Option - 8)) / Result.SingleTrackConfiguration.Core.MaxSpeed.MaxFrequency));

        // The loop ends once Status moves past ONGOING in the enum's order, whether through
        // stop(), Cancel or the too-fast check.
        while (Status <= LinearisationStatus.ONGOING)
        {
            if (InterfaceBoard.Instance?.ActiveConfiguration != null)
            {
                var data = InterfaceBoard.Instance.ReadSingleMeasurement(numberOfChips) as MultiEncoderPositionRefResult;
                // Each sample is stored, including those taken before all directions are known, so
                // the first entry serves as the start point for detection.
                _rawADCData.Add((data.MultiEncoderPosition[_incIndex], data.MultiEncoderPosition[_spiralIndex]));

                // While any direction is UNDEFINED, each undecided track is compared with the
                // first sample. A track is decided only once it has moved more than POSRES/16 =
                // 4096 counts.
                if (Configuration.TrackDirection.Contains(LinearisationConfiguration.LinearisationDirectionEnum.UNDEFINED))
                {
                    // Detect Direction for all channels:
                    for (int i = 0; i < Enumerable.Count(EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks); i++)
                    {
                        if (Configuration.TrackDirection[i] == LinearisationConfiguration.LinearisationDirectionEnum.UNDEFINED)
                        {
                            int startPosition = (i==_spiralIndex)
                                ?_rawADCData[0].Spiral
                                :_rawADCData[0].Inc
                                ;
                            // Signed wrap of the raw difference into [-POSRES/2, POSRES/2), so a
                            // step across the period boundary reads as a small move. Example:
                            // start 65000, now 500 gives 1036.
                            int movement = (data.MultiEncoderPosition[i] - startPosition).ModToSigned(POSRES);

                            // Movements up to 4096 counts in either direction leave the track
                            // UNDEFINED and are checked again on the next sample.
                            if (Math.Abs(movement) > POSRES / 16)
                            {
                                // If the spiral track passes the threshold within the first four
                                // samples, the motion is too fast to sample reliably. The run is
                                // failed, and break leaves the track loop.
                                if(i == _spiralIndex && _rawADCData.Count() < 5)
                                {
                                    Result.Message = "Movement too fast for reliable autocalibration";
                                    Result.Status = ResultStatus.Failed;
                                    Status = LinearisationStatus.CANCELING;
                                    break;
                                }
                                // A positive track counts up from period 0 and is not inverted.
                                if (movement > 0)
                                {
                                    Configuration.TrackDirection[i] = LinearisationConfiguration.LinearisationDirectionEnum.POSITIVE;
                                    _numberOfStartPeriod[i] = 0;
                                    Configuration.TrackInvert[i] = false;
                                }
                                else
                                {
                                    // A negative track is inverted, and its period count starts
                                    // high so that unwrapping counts down from there.
                                    Configuration.TrackDirection[i] = LinearisationConfiguration.LinearisationDirectionEnum.NEGATIVE;
                                    if(i == EncoderManager.Instance.ActiveProduct.ActiveTarget.LeadTrackIndex)
                                    {
                                        _numberOfStartPeriod[i] = Configuration.LeadTrackRepetitions;
                                    }
                                    else if (i == 0)
                                    {
                                        // For a non-lead track 0, the count is the repetitions
                                        // divided by the ratio, floored. With 10 repetitions and a
                                        // ratio of 4 this gives 2, and for track 1 it would be
                                        // 10·4 = 40.
                                        _numberOfStartPeriod[i] = (int)Math.Floor(Configuration.LeadTrackRepetitions / EncoderManager.Instance.ActiveProduct.ActiveTarget.TrackRatio1Div0);
                                    }
                                    else
                                    {
                                        _numberOfStartPeriod[i] = (int)Math.Floor(Configuration.LeadTrackRepetitions * EncoderManager.Instance.ActiveProduct.ActiveTarget.TrackRatio1Div0);
                                    }
                                    Configuration.TrackInvert[i] = true;
                                }
                            }
                        }
                    }
                }
                else if (!Configuration.TrackDirection.Contains(LinearisationConfiguration.LinearisationDirectionEnum.UNDEFINED))
                {
                    // Once the reference offset exists, the run moves to ONGOING unless a cancel
                    // is pending.
                    if (!Double.IsNaN(_incAsRefStartValue) && Status != LinearisationStatus.CANCELING)
                    {
                        Status = LinearisationStatus.ONGOING;
                    }
                    if (Status == LinearisationStatus.READY)
                    {
                        // More than five stored samples means the target kept moving while the
                        // directions were found. The buffer is cleared and the period counts are
                        // reloaded, so the reference is taken from the next fresh sample.
                        if(_rawADCData.Count() > 5)
                        {
                            //had too much movement, retry
                            _rawADCData.Clear();
                            startPeriods.Clear();
                            startPeriods.AddRange(_numberOfStartPeriod);
                        }
                        else
                        {
                            // The unwrapped position is the period count times POSRES plus the raw
                            // reading.
                            int namelinePos = startPeriods[_incIndex] * POSRES + _rawADCData.Last().Inc;
                            int encoderPos = startPeriods[_spiralIndex] * POSRES + _rawADCData.Last().Spiral;
                            // The offset makes the scaled incremental position equal the spiral
                            // position. For example, incremental 131072 with ratio 4 gives 32768,
                            // and with a spiral value of 30000 the offset is 2768.
                            _incAsRefStartValue = namelinePos / _incToSpiralRatio - encoderPos;
                            
                            // The start position is converted into the same units as refPos below:
                            // period fractions of PeriodValue for a Scale, or 360-based units for
                            // a Codewheel.
                            if (InterfaceBoard.Instance.ActiveConfiguration.Core.Target is Scale)
                            {
                                spiralStartPos = encoderPos * EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks[_spiralIndex].PeriodValue / POSRES;
                            }
                            else if (InterfaceBoard.Instance.ActiveConfiguration.Core.Target is Codewheel)
                            {
                                spiralStartPos = encoderPos * 360.0 / (POSRES * EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks[_spiralIndex].PeriodValue);
                            }

                        }
                    }

                    // Period unwrapping compares the latest two samples. A jump of more than half
                    // a period upward is taken as a wrap while moving down, so the count is
                    // decreased, and a jump downward increases it. This only holds while each step
                    // between samples stays under POSRES/2.
                    if (_rawADCData.Count() > 1)
                    {
                        if (_rawADCData[_rawADCData.Count() - 1].Spiral - _rawADCData[_rawADCData.Count() - 2].Spiral > POSRES / 2)
                        {
                            startPeriods[_spiralIndex]--;
                        }

                        if (_rawADCData[_rawADCData.Count() - 1].Spiral - _rawADCData[_rawADCData.Count() - 2].Spiral < -POSRES / 2)
                        {
                            startPeriods[_spiralIndex]++;
                        }
                        if (_rawADCData[_rawADCData.Count() - 1].Inc - _rawADCData[_rawADCData.Count() - 2].Inc > POSRES / 2)
                        {
                            startPeriods[_incIndex]--;
                        }

                        if (_rawADCData[_rawADCData.Count() - 1].Inc - _rawADCData[_rawADCData.Count() - 2].Inc < -POSRES / 2)
                        {
                            startPeriods[_incIndex]++;
                        }
                    }

                    // Points are recorded only in ONGOING. The sample that captured the reference
                    // moves the state there only on the next iteration.
                    if (Status == LinearisationStatus.ONGOING)
                    {
                        int namelinePosition = startPeriods[_incIndex] * POSRES + _rawADCData.Last().Inc;
                        int encoderPosition = startPeriods[_spiralIndex] * POSRES + _rawADCData.Last().Spiral;
                        // The incremental-derived position in spiral counts. At the start sample
                        // it equals the spiral position because of the offset above.
                        double refPosition = namelinePosition / _incToSpiralRatio - _incAsRefStartValue;

                        if (InterfaceBoard.Instance.ActiveConfiguration.Core.Target is Scale)
                        {
                            // refPos holds the measured spiral position and quanorixPos holds the
                            // incremental-derived one. Both use the spiral track's PeriodValue.
                            refPos = encoderPosition * EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks[_spiralIndex].PeriodValue / POSRES;
                            quanorixPos = refPosition * EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks[_spiralIndex].PeriodValue / POSRES;
                        }
                        else if (InterfaceBoard.Instance.ActiveConfiguration.Core.Target is Codewheel)
                        {
                            refPos = encoderPosition * 360.0 / (POSRES * EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks[_spiralIndex].PeriodValue);
                            quanorixPos = refPosition * 360.0 / (POSRES * EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks[_spiralIndex].PeriodValue);
                        }

                        // The arguments are passed as (refPos, quanorixPos) in swapped order. Each
                        // point is processed asynchronously. The tasks are collected so the loop
                        // can wait for all of them before the lookup tables are calculated.
                        _tasks.Add(addMeasurementPointAsync(quanorixPos, refPos, spiralStartPos, _spiralIndex));
                    }
                    // Timestamps are taken from the READY stage onward, but only once all
                    // directions are known.
                    _lastTick = data.TimeStamp.Ticks;
                    if (_firstTick == 0)
                    {
                        _firstTick = data.TimeStamp.Ticks;
                    }
                }
            }
            Thread.Sleep(1);
        }


        // The first-pass points must all be clustered before CalculateLUT runs. A timeout turns
        // the run into a cancel with a failure message.
        bool allOK = Task.WaitAll(_tasks.ToArray(), 2000);
        if (!allOK)
        {
            Result.Status = ResultStatus.Failed;
            Status = LinearisationStatus.CANCELING;
            Result.Message = "Failed to wait for all tasks. Canceling measurement.";
        }

        if (InterfaceBoard.Instance != null)
        {
            InterfaceBoard.Instance.StopEncoder();

            // A cancel or a first-pass timeout skips both tables, and the else branch below marks
            // the run as CANCELED.
            if (Status != LinearisationStatus.CANCELING)
            {
                if (Configuration.Goal == LinearisationConfiguration.GoalEnum.NEW_LINEARISATION)
                {
                    // The spiral table is written both to the chip's RAM configuration and to the
                    // spiral track's result.
                    var lut = CalculateLUT(_spiralIndex, _spiralIndex);

                    EncoderManager.Instance.ActiveProduct.Chips[_spiralIndex]?.MemoryMap?.ConfigurationRAM?.LUT.CopyFrom(lut);
                    AllTracksResult[_spiralIndex].SingleTrackConfiguration.LUT.CopyFrom(lut);
                    // A saturated table is kept but marked with a warning. The message mentions
                    // eccentricity and air gap only for a codewheel.
                    if (lut.LutSaturatedAtLinearization)
                    {
                        AllTracksResult[_spiralIndex].Status = ResultStatus.Warning;
                        if (EncoderManager.Instance.ActiveProduct.ActiveTarget is Codewheel)
                        {
                            AllTracksResult[_spiralIndex].Message = "The required linearization correction exceeded the maximum possible correction of +/-45°, most probably due to excessive eccentricity and air gap. Saturated to +/-45°. " +
                                "\nPlease verify the remaining non-linearity using the \"Validate RAM LUT\" function.";
                        }
                        else
                        {
                            AllTracksResult[_spiralIndex].Message = "The required linearization correction exceeded the maximum possible correction of +/-45°. Saturated to +/-45°. " +
                                "\nPlease verify the remaining non-linearity using the \"Validate RAM LUT\" function.";
                        }
                    }
                    else
                    {
                        AllTracksResult[_spiralIndex].Status = ResultStatus.Success;
                    }
                    
                    // The fitted deviation is removed from each raw spiral reading so that the
                    // second pass uses a linearised spiral as its reference. The FitFun output is
                    // scaled from physical length per period to counts, and the difference is
                    // wrapped modulo POSRES.
                    for (int i = 0; i < _rawADCData.Count(); i++)
                    {
                        double calADC = FitFun((double)_rawADCData[i].Item2/POSRES, _parametersNoOffset(_spiralIndex)) * POSRES / EncoderManager.Instance.ActiveProduct.ActiveTarget.GetLengthPerPeriod(_spiralIndex);
                        double err = (_rawADCData[i].Item2 - calADC).Mod(POSRES);
                        _linADCData.Add((_rawADCData[i].Inc, err));
                    }
                }
                else
                {
                    // A verification keeps the raw spiral readings because no new spiral table was
                    // computed.
                    foreach (var d in _rawADCData)
                    {
                        _linADCData.Add((d.Inc, d.Spiral));
                    }
                }

                // 2nd Pass - Inc Track register
                startPeriods.Clear();
                startPeriods.AddRange(_numberOfStartPeriod);
                // The period counts are reloaded because the stored samples are replayed from
                // their first entry.
                int nameline2ndpos = startPeriods[_incIndex] * POSRES + _linADCData[0].Item1;
                double encoder2ndpos = startPeriods[_spiralIndex] * POSRES + _linADCData[0].Item2;
                // Mirror of the first-pass offset. With ratio 4, spiral 30000 gives 120000, and
                // against incremental 131072 the offset is −11072, so the reference equals the
                // incremental position at the first sample.
                _spiralAsRefStartValue = encoder2ndpos * _incToSpiralRatio - nameline2ndpos;
                if (InterfaceBoard.Instance.ActiveConfiguration.Core.Target is Scale)
                {
                    incStartPos = nameline2ndpos * EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks[_incIndex].PeriodValue / POSRES;
                }
                else if (InterfaceBoard.Instance.ActiveConfiguration.Core.Target is Codewheel)
                {
                    incStartPos = nameline2ndpos * 360.0 / (POSRES * EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks[_incIndex].PeriodValue);
                }
                
                // The replay starts at the second sample and unwraps each one against its
                // predecessor, in the same way as the live loop.
                for (int i = 1; i < _linADCData.Count(); i++)
                {
                    if (_linADCData.Count() > 1)
                    {
                        if (_linADCData[i].Item2 - _linADCData[i - 1].Item2 > POSRES / 2)
                        {
                            startPeriods[_spiralIndex]--;
                        }

                        if (_linADCData[i].Item2 - _linADCData[i - 1].Item2 < -POSRES / 2)
                        {
                            startPeriods[_spiralIndex]++;
                        }
                        if (_linADCData[i].Item1 - _linADCData[i - 1].Item1 > POSRES / 2)
                        {
                            startPeriods[_incIndex]--;
                        }

                        if (_linADCData[i].Item1 - _linADCData[i - 1].Item1 < -POSRES / 2)
                        {
                            startPeriods[_incIndex]++;
                        }
                    }

                    nameline2ndpos = startPeriods[_incIndex] * POSRES + _linADCData[i].Item1;
                    encoder2ndpos = startPeriods[_spiralIndex] * POSRES + _linADCData[i].Item2;

                    // The corrected spiral position is scaled to incremental counts and shifted by
                    // the offset, giving the reference for the incremental track.
                    double refPosition = encoder2ndpos * _incToSpiralRatio - _spiralAsRefStartValue;


                    if (InterfaceBoard.Instance.ActiveConfiguration.Core.Target is Scale)
                    {
                        refPos = nameline2ndpos * EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks[_incIndex].PeriodValue / POSRES;
                        quanorixPos = refPosition * EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks[_incIndex].PeriodValue / POSRES;
                    }
                    else if (InterfaceBoard.Instance.ActiveConfiguration.Core.Target is Codewheel)
                    {
                        refPos = nameline2ndpos * 360.0 / (POSRES * EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks[_incIndex].PeriodValue);
                        quanorixPos = refPosition * 360.0 / (POSRES * EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks[_incIndex].PeriodValue);
                    }

                    // Second-pass points go to the incremental track's clusters, with incStartPos
                    // as the start for the progress calculation, which is inactive here.
                    _tasks.Add(addMeasurementPointAsync(quanorixPos, refPos, incStartPos, _incIndex));
                }
                // _tasks still holds the finished first-pass tasks, so this waits again for the
                // full set.
                allOK = Task.WaitAll(_tasks.ToArray(), 2000);
                if (allOK==false)
                {
                    Result.Status = ResultStatus.Failed;
                    Status = LinearisationStatus.CANCELING;
                    Result.Message = "Failed to wait for all tasks. Canceling measurement.";
                }
                // A cancel or a timeout in the second pass ends the run as in the first pass,
                // before any incremental table or module offset is written.
                if (Status == LinearisationStatus.CANCELING)
                {
                    Status = LinearisationStatus.CANCELED;
                    InterfaceBoard.Instance.MeasurementMode = MeasurementModeEnum.NORMAL;
                    return;
                }

                // The incremental table is written and checked for saturation in the same way as
                // the spiral one.
                if (Configuration.Goal == LinearisationConfiguration.GoalEnum.NEW_LINEARISATION)
                {
                    var lut = CalculateLUT(_incIndex, _incIndex);

                    EncoderManager.Instance.ActiveProduct.Chips[_incIndex]?.MemoryMap?.ConfigurationRAM?.LUT.CopyFrom(lut);
                    AllTracksResult[_incIndex].SingleTrackConfiguration.LUT.CopyFrom(lut);
                    if (lut.LutSaturatedAtLinearization)
                    {
                        AllTracksResult[_incIndex].Status = ResultStatus.Warning;
                        AllTracksResult[_incIndex].Message = "The required linearization correction exceeded the maximum possible correction of +/-45°. Saturated to +/-45°. " +
                            "\nPlease verify the remaining non-linearity using the \"Validate RAM LUT\" function.";
                    }
                    else
                    {
                        AllTracksResult[_incIndex].Status = ResultStatus.Success;
                    }

                    // Only a PIC module receives a track zero offset and eccentricity registers.
                    if (InterfaceBoard.Instance.IsPicModule)
                    {
                        // Each incremental reading is corrected by its new fitted table in the
                        // same way as the spiral readings were, and paired with the corrected
                        // spiral value.
                        for (int i = 0; i < _linADCData.Count(); i++)
                        {
                            double calADC = FitFun((double)_linADCData[i].Item1 / POSRES, _parametersNoOffset(_incIndex)) * POSRES / EncoderManager.Instance.ActiveProduct.ActiveTarget.GetLengthPerPeriod(_incIndex);
                            double err = (_linADCData[i].Item1 - calADC).Mod(POSRES);
                            _trackSyncADCData.Add((err, _linADCData[i].Item2));
                        }

                        // x holds the spiral values and y the incremental values for the offset
                        // fit.
                        double[] x = new double[_trackSyncADCData.Count()];
                        double[] y = new double[_trackSyncADCData.Count()];
                        int j = 0;
                        foreach (var item in _trackSyncADCData)
                        {
                            x[j] = item.SpiralPosition;
                            y[j] = item.IncPosition;
                            j++;
                        }


                        // Levenberg–Marquardt finds the single offset that minimises the wrapped
                        // residual between the incremental value and the scaled spiral value. The
                        // start value is the first sample's own residual, and there is one
                        // residual per sample.
                        var solver = new LMSolver();
                        var results = solver.Minimize((p, h) =>
                        {
                            double sparOffset = p[0];
                            for (int i = 0; i < y.Length; ++i)
                            {
                                // The residual is wrapped into a signed half-period range so that
                                // a wrap at the period boundary does not count as a large error.
                                h[i] = (y[i] - (x[i] * _incToSpiralRatio - sparOffset)).ModToSigned(POSRES);
                            }
                        }, new double[] { (y[0] - x[0] * _incToSpiralRatio).ModToSigned(POSRES) }, y.Length);
                        // The fitted offset is in incremental counts, so dividing by the ratio
                        // converts it back to spiral counts.
                        double usilZeroOffset = results.OptimizedParameters[0]/_incToSpiralRatio;

                        // Mod runs before the cast, so the value is reduced modulo POSRES before
                        // it is stored in the 16-bit register value.
                        ushort zeroOffset = (ushort)(usilZeroOffset).Mod(POSRES);
                        // The offset goes to the parameter of the spiral track's index, and the
                        // other zero parameter is cleared.
                        if (_spiralIndex == 0)
                        {
                            EncoderManager.Instance.ActivePicProduct.GetPicProductParam("ZeroEnc1").Value = zeroOffset;
                            EncoderManager.Instance.ActivePicProduct.GetPicProductParam("ZeroEnc2").Value = 0;
                        }
                        else
                        {
                            EncoderManager.Instance.ActivePicProduct.GetPicProductParam("ZeroEnc1").Value = 0;
                            EncoderManager.Instance.ActivePicProduct.GetPicProductParam("ZeroEnc2").Value = zeroOffset;
                        }

                        // Eccentricity correction is set up only when enabled and on a codewheel,
                        // and TargetType 0 enables it. Otherwise TargetType is set to 0xFFFF.
                        if (Configuration.EccCorrEnable && EncoderManager.Instance.ActiveProduct.ActiveTarget is Codewheel && _spiralIndex >= 0)
                        {
                            EncoderManager.Instance.ActivePicProduct.GetPicProductParam("TargetType").Value = 0;

                            // Override the sign of the autocal measured eccentricity depending on the track orientation
                            double eccOrientationOffset = 0;
                            // The phase shift is a quarter period, 16384 counts. Its sign depends
                            // on whether the orientation option is 3 or 7 and on the product flag.
                            if(InterfaceBoard.Instance.ActiveConfiguration.Core.Orientation.Option == 3 || InterfaceBoard.Instance.ActiveConfiguration.Core.Orientation.Option == 7)
                            {
                                eccOrientationOffset = EncoderManager.Instance.ActivePicProduct.AutoCalEccLagOr3IsPos ? POSRES/4 : -POSRES/4;
                            }
                            else
                            {
                                eccOrientationOffset = EncoderManager.Instance.ActivePicProduct.AutoCalEccLagOr3IsPos ? -POSRES/4 : POSRES/4;
                            }
                            double periodValue = EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks[_incIndex].PeriodValue;
                            // The next power of two above the period value, divided by the period
                            // value. For example, 100 gives floor(log2 100) = 6, so 2^7/100 =
                            // 1.28.
                            double eccAmpToRegValueFactor = Math.Pow(2, Math.Floor(Math.Log(periodValue) / Math.Log(2)) + 1) / periodValue;
                            // The two branches differ in phase by half a period, 32768 counts. A
                            // negative amplitude is therefore written as a positive one with the
                            // phase moved by half a period, so AmpEcc is never negative.
                            if (AllTracksParameters[_spiralIndex][1] > 0)
                            {
                                EncoderManager.Instance.ActivePicProduct.GetPicProductParam("PhaseEcc").Value = (ushort)(AllTracksParameters[_spiralIndex][2]*POSRES - eccOrientationOffset).Mod(POSRES);
                                EncoderManager.Instance.ActivePicProduct.GetPicProductParam("AmpEcc").Value = (ushort)(AllTracksParameters[_spiralIndex][1]*POSRES*eccAmpToRegValueFactor/90);
                            }
                            else
                            {
                                EncoderManager.Instance.ActivePicProduct.GetPicProductParam("PhaseEcc").Value = (ushort)(AllTracksParameters[_spiralIndex][2]*POSRES + eccOrientationOffset).Mod(POSRES);
                                EncoderManager.Instance.ActivePicProduct.GetPicProductParam("AmpEcc").Value = (ushort)(-AllTracksParameters[_spiralIndex][1]*POSRES*eccAmpToRegValueFactor/90);
                            }
                            // Both halves of the AP zero value are cleared whenever eccentricity
                            // correction is set.
                            EncoderManager.Instance.ActivePicProduct.GetPicProductParam("ZeroAPMSB").Value = 0;
                            EncoderManager.Instance.ActivePicProduct.GetPicProductParam("ZeroAPLSB").Value = 0;

                        }
                        else
                        {
                            EncoderManager.Instance.ActivePicProduct.GetPicProductParam("TargetType").Value = 0xFFFF;
                        }
                    }
                }

                // The measured speed is the repetitions times period length, divided by the
                // seconds between the first and last timestamps. It is compared with each track's
                // maximum speed, which is MaxFrequency times length per period divided by 60.
                for (int trackIndex = 0; trackIndex < Enumerable.Count(EncoderManager.Instance.ActiveProduct.ActiveTarget.Tracks); trackIndex++)
                {
                    double llTime = (_lastTick - _firstTick) / (double)TimeSpan.TicksPerSecond;
                    double targetPhysicalLengthTraveled = _repetitions * InterfaceBoard.Instance.ActiveConfiguration.Core.PeriodLength;
                    double maxSpeedInTargetPhysicalLengthPerSec = InterfaceBoard.Instance.ActiveConfiguration.Core.MaxSpeed.MaxFrequency * EncoderManager.Instance.ActiveProduct.ActiveTarget.GetLengthPerPeriod(trackIndex) / 60d;
                    double actualSpeedInTargetPhysicalLengthPerSec = targetPhysicalLengthTraveled / llTime;
                    // For example, a travel of 360 over 10 s gives 36 per second. Against a
                    // maximum of 600·1/60 = 10, the message reports 3.6 times too fast.
                    if (actualSpeedInTargetPhysicalLengthPerSec > maxSpeedInTargetPhysicalLengthPerSec)
                    {
                        Result.Status = ResultStatus.Warning;
                        Result.Message = $"The speed during the linearisation is {actualSpeedInTargetPhysicalLengthPerSec / maxSpeedInTargetPhysicalLengthPerSec:F1} times too fast to guarantee optimal accuracy.\n" +
                            $"Please change the BB setting of the sensor or reduce the linearisation speed.";
                    }
                    else if (Result.Status != ResultStatus.Warning)
                    {
                        // A warning set for one track, or earlier in the run, is not replaced by
                        // Success.
                        Result.Status = ResultStatus.Success;
                    }
                }

                // The board is put back into NORMAL measurement mode on every exit path after the
                // loop.
                Status = LinearisationStatus.DONE;
                InterfaceBoard.Instance.MeasurementMode = MeasurementModeEnum.NORMAL;

            }
            else
            {
                // Reached after a cancel or a first-pass timeout. Nothing is written to the chips.
                Status = LinearisationStatus.CANCELED;
                InterfaceBoard.Instance.MeasurementMode = MeasurementModeEnum.NORMAL;
            }
        }
    }
}
}
