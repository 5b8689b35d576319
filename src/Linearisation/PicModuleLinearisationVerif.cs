/*
 * Runs an in-range linearisation pass on the lead track. It detects the movement direction and
 * whether the reference encoder is inverted, then pairs each changed reference position with the
 * encoder position and hands the pairs to the base class's clustering. Start resets the per-track
 * state, starts RAM reading and launches a polling thread that owns the loop. The loop ends when
 * Status reaches FINISHING or CANCELING, set by its own checks, by a measurement task once
 * progress reaches 1, or by Cancel. Measurement points are built on thread-pool tasks that are
 * awaited for up to two seconds after the loop; on a normal end the average speed is checked and
 * the result becomes Success or Warning.
 */
using csem.Collections;
using Quanorix.API.Definitions;
using Quanorix.API.Exceptions;
using Quanorix.API.Hardware;
using Quanorix.API.PicProduct;
using Quanorix.API.Product;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Quanorix.API.Linearisation
{
  public class PicModuleLinearisationVerif : LinearisationBase
  {

    /// <summary>
    /// Window length of the step filter used by the direction consistency check.
    /// </summary>
    private static readonly int DIRnSPEED_FILTER_SIZE = 10;
    /// <summary>
    /// Size of one encoder position code range; whole ranges passed are counted separately in
    /// _numberOfCurrentPeriod.
    /// </summary>
    private static readonly int MAXSPICODE = 0x800000;

    private int _repetitions;
    /// <summary>
    /// Starts at 0 for a positive run and at LeadTrackRepetitions / NInc for a negative one.
    /// </summary>
    private int _numberOfCurrentPeriod;
    /// <summary>
    /// int.MaxValue means no absolute position has been recorded yet; together with _lastTick being
    /// 0 it keeps the first sample out of the step filter.
    /// </summary>
    private int _lastAbsSPI = int.MaxValue;
    private double _lastAbsRefPos;
    /// <summary>
    /// NaN until the first sample after direction detection fixes the reference offset; a non-NaN
    /// value is what lets READY move to ONGOING.
    /// </summary>
    private double _absRefStartPosition = double.NaN;
    private Thread _dataPollThread;
    private long _lastTick;
    private long _firstTick;
    private List<Task> _tasks = new List<Task>();
    private CircularBuffer<double> _dirAvg = new CircularBuffer<double>(DIRnSPEED_FILTER_SIZE);

    private int _leadTrackIndex { get { return EncoderManager.Instance.ActiveProduct.ActiveTarget.LeadTrackIndex; } }
    /// <summary>
    /// Distance per encoder code, with one full code range covering NInc periods. Example: length
    /// per period 2.0 and NInc 4 give 8.0 per range, so 8.0 / 0x800000 per code. The target comes
    /// from InterfaceBoard's active configuration, but the track index comes from EncoderManager's
    /// active product.
    /// </summary>
    private double _spiToDistanceConversionFactor { get { return InterfaceBoard.Instance.ActiveConfiguration.Core.Target.GetLengthPerPeriod(_leadTrackIndex) * EncoderManager.Instance.ActivePicProduct.GetPicProductParam("NInc").Value / MAXSPICODE; } }

    public PicModuleLinearisationVerif() { }

    /// <summary>
    /// Only IN_RANGE mode runs; any other mode ends CANCELED with nothing started. An
    /// AssistException from StartRAM is logged and rethrown, which leaves Status at STARTING and
    /// starts no thread.
    /// </summary>
    public override void Start()
    {
      Status = LinearisationStatus.STARTING;

      foreach (ConcurrentDictionary<double, LinearizationCluster> trackData in AllTracksMeasurementClusters)
        trackData.Clear();

      for (int i = 0; i < Configuration.TrackDirection.Count; i++)
        Configuration.TrackDirection[i] = LinearisationConfiguration.LinearisationDirectionEnum.UNDEFINED;

      if (Configuration.Mode == LinearisationConfiguration.ModeEnum.IN_RANGE)
      {
        InterfaceBoard.Instance.MeasurementMode = MeasurementModeEnum.NORMAL;
        _repetitions = Configuration.LeadTrackRepetitions;

        try { InterfaceBoard.Instance.StartRAM(); }
        catch (AssistException e) { Logger.Error(e); throw e; }

        _dataPollThread = new Thread(dataPollingFun);
        _dataPollThread.Start();
      }
      else
      {
        Status = LinearisationStatus.CANCELED;
        return;
      }

      Status = LinearisationStatus.READY;
    }

    /// <summary>
    /// Does nothing when InterfaceBoard has no instance.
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
    /// Sets CANCELING before joining so the polling loop, which runs while Status is below
    /// FINISHING, can exit; joining first would block forever.
    /// </summary>
    private void _cancel()
    {
      Status = LinearisationStatus.CANCELING;

      if (_dataPollThread != null)
        _dataPollThread.Join();

      InterfaceBoard.Instance.StopEncoder();

      Status = LinearisationStatus.CANCELED;
    }

    private async Task addMeasurementPointAsync(double refPos, double quanorixPos, double startQuanorixPos)
    {
      // Runs on a thread-pool task so the polling loop is not held up; several can run at once.
      await Task.Factory.StartNew(() =>
      {
        LinearisationMeasurementPoint nmp = new LinearisationMeasurementPoint(refPos, quanorixPos);

        double pathTravelled;
        // A negative run's position includes the starting range count, worth about repetitions ×
        // period length, and the formula subtracts that back out. Example: repetitions 10, period
        // 1.0, start 0.3, current position 8.3 gives |10 + (0.3 − 8.3)| = 2.0. A positive run uses
        // the plain distance from start.
        if (Configuration.TrackDirection[_leadTrackIndex] == LinearisationConfiguration.LinearisationDirectionEnum.POSITIVE)
          pathTravelled = Math.Abs(nmp.QuanorixPosition - startQuanorixPos);
        else
          pathTravelled = Math.Abs(_repetitions * InterfaceBoard.Instance.ActiveConfiguration.Core.PeriodLength + (startQuanorixPos - nmp.QuanorixPosition));
        double totalPath = _repetitions * InterfaceBoard.Instance.ActiveConfiguration.Core.PeriodLength;

        if (Configuration.Mode == LinearisationConfiguration.ModeEnum.IN_RANGE)
        {
          // At progress 1 or more, stop() ends the run and this last point is not clustered.
          Progress = pathTravelled / totalPath;
          if (Progress >= 1.0)
          {
            stop();
            return;
          }
        }

        clusterMeasurementPoint(nmp, 0);
      });
    }

    /// <summary>
    /// Only ONGOING advances to FINISHING; a run still READY or already CANCELING is left alone.
    /// </summary>
    private void stop()
    {
      if (Status == LinearisationStatus.ONGOING)
        Status = LinearisationStatus.FINISHING;
    }

    /// <summary>
    /// Body of the polling thread. It resets its per-run state, waits once, then reads one
    /// measurement per cycle and passes it through direction detection, offset setting, range-wrap
    /// tracking, the consistency check and point queuing.
    /// </summary>
    private void dataPollingFun()
    {
      _firstTick = 0;
      _lastTick = 0;
      _tasks.Clear();
      _absRefStartPosition = double.NaN;
      _lastAbsSPI = int.MaxValue;
      _dirAvg.Clear();

      int initialPositionValue = int.MinValue;
      int lastQuanorixCount = int.MinValue;

      List<double> refCounterValues = new List<double>();
      double startQuanorixPos = 0;

      // Cleared so direction detection decides the inversion afresh.
      Configuration.TrackInvert[_leadTrackIndex] = false;
      double quanorixPos = 0;

      // Wait in ms: the larger of 30000 and 30000 × (resolution option − 8), divided by
      // MaxFrequency and truncated. Example: option 10 and MaxFrequency 1000 give 60000 / 1000 =
      // 60 ms; options up to 9 give 30000 / MaxFrequency.
      Thread.Sleep((int)(Math.Floor(Math.Max(30000, 30000.0 * (Result.SingleTrackConfiguration.Core.Resolution.Option - 8)) / Result.SingleTrackConfiguration.Core.MaxSpeed.MaxFrequency)));

      System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
      while (Status < LinearisationStatus.FINISHING)
      {
        // With no active configuration the loop retries at once, skipping the pacing sleep.
        if (InterfaceBoard.Instance?.ActiveConfiguration == null)
          continue;

        stopWatch.Restart();
        ReadPicProductResult res = InterfaceBoard.Instance.ReadSingleMeasurement(nbrOfChips: 1) as ReadPicProductResult;

        // Readings with a failed CRC, or a zero position flagged as both error and warning, are
        // dropped and the next read follows at once without sleeping.
        if ((res.PositionValue == 0 && res.Error && res.Warning) || !res.CheckCRCOK)
        {
          stopWatch.Stop();
          continue;
        }

        // BB AUTOMATIC DIRECTION DETECTION
        if (Configuration.TrackDirection[_leadTrackIndex] == LinearisationConfiguration.LinearisationDirectionEnum.UNDEFINED)
        {
          if (initialPositionValue == int.MinValue)
            initialPositionValue = res.PositionValue;

          if (Configuration.TrackDirection[_leadTrackIndex] == LinearisationConfiguration.LinearisationDirectionEnum.UNDEFINED)
          {
            int currentRead = (res.PositionValue - initialPositionValue).ModToSigned(MAXSPICODE);
            int absCurrentRead = Math.Abs(currentRead);

            // Reference counts are gathered while the encoder has barely moved: below MAXSPICODE /
            // (2 × NInc) until ten distinct values are held, then below MAXSPICODE / (16 × NInc).
            // With NInc 4 those limits are 0x100000 and 0x20000 codes. Once movement passes the
            // limit in force, the direction is decided.
            if ((refCounterValues.Count < 10 && absCurrentRead < MAXSPICODE / (2 * EncoderManager.Instance.ActivePicProduct.GetPicProductParam("NInc").Value)) || (absCurrentRead < MAXSPICODE / (16 * EncoderManager.Instance.ActivePicProduct.GetPicProductParam("NInc").Value)))
            {
              if (!refCounterValues.Contains(res.RefCounterValue))
                refCounterValues.Add(res.RefCounterValue);
            }
            else
            {
              // Fewer than five distinct reference counts by then fails the run, and the CANCELING
              // status ends the loop.
              if (refCounterValues.Count < 5)
              {
                Result.Message = "Movement too fast or resolution of the reference encoder too low for reliable linearization";
                Result.Status = ResultStatus.Failed;
                Status = LinearisationStatus.CANCELING;
                continue;
              }

              if (currentRead > 0)
              {
                Configuration.TrackDirection[_leadTrackIndex] = LinearisationConfiguration.LinearisationDirectionEnum.POSITIVE;
                _numberOfCurrentPeriod = 0;
                // Inversion is chosen from the step from the first to the last reference count
                // compared against half the sample count: the reference counting down while the
                // encoder counts up means inverted.
                Configuration.TrackInvert[_leadTrackIndex] = (refCounterValues[refCounterValues.Count - 1] - refCounterValues[0] < -refCounterValues.Count / 2);
              }
              else if (currentRead < 0)
              {
                Configuration.TrackDirection[_leadTrackIndex] = LinearisationConfiguration.LinearisationDirectionEnum.NEGATIVE;
                // Negative runs count down, so the range counter starts high, using integer
                // division; 20 repetitions with NInc 4 start it at 5.
                _numberOfCurrentPeriod = Configuration.LeadTrackRepetitions / EncoderManager.Instance.ActivePicProduct.GetPicProductParam("NInc").Value;
                // Mirror of the positive test: the reference counting up while the encoder counts
                // down means inverted.
                Configuration.TrackInvert[_leadTrackIndex] = (refCounterValues[refCounterValues.Count - 1] - refCounterValues[0] > refCounterValues.Count / 2);
              }
            }
          }
        }
        else
        {
          // START OF LINEARISATION (SET ABSREFSTARTPOSITION)
          if (!double.IsNaN(_absRefStartPosition) && Status == LinearisationStatus.READY)
            Status = LinearisationStatus.ONGOING;

          // The first sample after direction is known fixes the offset between encoder and
          // reference position; from the next cycle Status becomes ONGOING because the offset is
          // no longer NaN. Only READY moves on, so FINISHING and CANCELING are kept.
          if (Status == LinearisationStatus.READY)
          {
            // SET ABSREFSTARTPOSITION AND STARTPOSICPOS
            double spi = res.PositionValue;
            double refCount = res.RefCounterValue;

            // The start position uses only the code within its range. The offset makes refPos
            // equal the encoder's absolute distance at this sample, with each reference count
            // worth ReferenceEncoderResolution on a Scale and 360 / ReferenceEncoderResolution on
            // a Codewheel. Example, Scale, not inverted: encoder 12.0, refCount 100, resolution
            // 0.01 give offset 11.0, and refPos = 1.0 + 11.0 = 12.0; inverted, offset −13.0 gives
            // −(1.0 − 13.0) = 12.0. Any other target leaves the offset NaN, so Status stays READY.
            startQuanorixPos = spi * _spiToDistanceConversionFactor;
            if (InterfaceBoard.Instance.ActiveConfiguration.Core.Target is Scale)
              _absRefStartPosition = (Configuration.TrackInvert[_leadTrackIndex] ? -1 : +1) * (_numberOfCurrentPeriod * MAXSPICODE + spi) * _spiToDistanceConversionFactor - refCount * InterfaceBoard.Instance.ReferenceEncoderResolution;
            else if (InterfaceBoard.Instance.ActiveConfiguration.Core.Target is Codewheel)
              _absRefStartPosition = (Configuration.TrackInvert[_leadTrackIndex] ? -1 : +1) * (_numberOfCurrentPeriod * MAXSPICODE + spi) * _spiToDistanceConversionFactor - refCount * 360.0 / InterfaceBoard.Instance.ReferenceEncoderResolution;
          }
          else
          {
            // HANDLE PERIOD SHIFTS
            if (Math.Abs(res.PositionValue - lastQuanorixCount) > MAXSPICODE / 2)
            {
              // A jump of more than half a code range between consecutive samples is taken as a
              // wrap. Falling from the top to the bottom adds a range, and the reverse removes
              // one. Example: last 0x7FFF00, now 0x000100, difference about −0x7FFE00, so the
              // counter goes up by one.
              if (res.PositionValue - lastQuanorixCount < -MAXSPICODE / 2)
                _numberOfCurrentPeriod++;
              else if (res.PositionValue - lastQuanorixCount > MAXSPICODE / 2)
                _numberOfCurrentPeriod--;
            }
          }

          if (Status == LinearisationStatus.ONGOING)
          {
            // Uses the same per-count length and sign as the offset above.
            double refPos = 0;
            if (InterfaceBoard.Instance.ActiveConfiguration.Core.Target is Scale)
              refPos = (Configuration.TrackInvert[_leadTrackIndex] ? -1 : +1) * (res.RefCounterValue * InterfaceBoard.Instance.ReferenceEncoderResolution + _absRefStartPosition);
            else if (InterfaceBoard.Instance.ActiveConfiguration.Core.Target is Codewheel)
              refPos = (Configuration.TrackInvert[_leadTrackIndex] ? -1 : +1) * (res.RefCounterValue * 360.0 / InterfaceBoard.Instance.ReferenceEncoderResolution + _absRefStartPosition);
            int absolutSPI = _numberOfCurrentPeriod * MAXSPICODE + res.PositionValue;

            if (_lastTick != 0 && _lastAbsSPI < int.MaxValue)
            {
              // The last ten steps in absolute code feed the filter. Once it is full, a mean
              // beyond four standard deviations against the detected direction fails the run; for
              // example, ten steps near +500 with small spread during a NEGATIVE run.
              _dirAvg.Write(absolutSPI - _lastAbsSPI);

              if (_dirAvg.Count == DIRnSPEED_FILTER_SIZE && Configuration.TrackDirection[_leadTrackIndex] == LinearisationConfiguration.LinearisationDirectionEnum.NEGATIVE && _dirAvg.Average() > 4 * _dirAvg.StDev())
              {
                Result.Message = "Direction of linearisation inconsistent. Keep direction once a linearisation has been started.";
                Result.Status = ResultStatus.Failed;

                Status = LinearisationStatus.CANCELING;
                // Continuing here skips storing the position and the timestamps for this sample.
                continue;
              }
              if (_dirAvg.Count == DIRnSPEED_FILTER_SIZE && Configuration.TrackDirection[_leadTrackIndex] == LinearisationConfiguration.LinearisationDirectionEnum.POSITIVE && _dirAvg.Average() < -4 * _dirAvg.StDev())
              {
                Result.Message = "Direction of linearisation inconsistent. Keep direction once a linearisation has been started.";
                Result.Status = ResultStatus.Failed;

                Status = LinearisationStatus.CANCELING;
                continue;
              }
            }

            _lastAbsSPI = absolutSPI;
            quanorixPos = absolutSPI * _spiToDistanceConversionFactor;

            // A point is queued only when the reference position changes. Since _lastAbsRefPos
            // starts at 0.0, a first refPos of exactly 0 is not queued.
            if (!refPos.Equals(_lastAbsRefPos))
            {
              _lastAbsRefPos = refPos;
              _tasks.Add(addMeasurementPointAsync(refPos, quanorixPos, startQuanorixPos));
            }
          }
          lastQuanorixCount = res.PositionValue;

          // A canceling sample leaves the timestamps as they were.
          if (Status == LinearisationStatus.CANCELING)
            continue;

          _lastTick = res.TimeStamp.Ticks;

          // The first and last accepted timestamps give the run time used by the final speed
          // check.
          if (_firstTick == 0)
            _firstTick = res.TimeStamp.Ticks;
        }
        stopWatch.Stop();
        // Sleeps the rest of a 10 ms cycle, at least 1 ms and truncated; a read taking 3.4 ms
        // gives a 6 ms sleep.
        Thread.Sleep((int)(Math.Max(1, 10 - stopWatch.Elapsed.TotalMilliseconds)));
      }

      // Waits up to 2000 ms for the queued measurement tasks; on timeout the run fails and ends
      // CANCELED below.
      if (!Task.WaitAll(_tasks.ToArray(), 2000))
      {
        Result.Status = ResultStatus.Failed;
        Status = LinearisationStatus.CANCELING;
        Result.Message = $"Failed to wait for all tasks. Canceling measurement.";
      }

      // Without an InterfaceBoard instance, Status stays as the loop left it.
      if (InterfaceBoard.Instance != null)
      {
        InterfaceBoard.Instance.StopEncoder();

        if (Status != LinearisationStatus.CANCELING)
        {
          double totalTime = (_lastTick - _firstTick) / (double)TimeSpan.TicksPerSecond;
          double travelRange = _repetitions * InterfaceBoard.Instance.ActiveConfiguration.Core.PeriodLength;
          // Average speed is repetitions × period length divided by the time between the first and
          // last timestamps. The limit is MaxFrequency × lead-track length per period / 60.
          // Example: 100 over 10 s gives 10; MaxFrequency 300 and length 1 give a limit of 5, so a
          // Warning reports 2.0 times too fast.
          if (travelRange / totalTime > InterfaceBoard.Instance.ActiveConfiguration.Core.MaxSpeed.MaxFrequency * EncoderManager.Instance.ActiveProduct.ActiveTarget.GetLengthPerPeriod(_leadTrackIndex) / 60.0)
          {
            Result.Status = ResultStatus.Warning;
            Result.Message = string.Format("The speed during the linearisation is {0:F1} times too fast to guarantee optimal accuracy.\nPlease change the BB setting of the sensor or reduce the linearisation speed.", travelRange / totalTime / (InterfaceBoard.Instance.ActiveConfiguration.Core.MaxSpeed.MaxFrequency * EncoderManager.Instance.ActiveProduct.ActiveTarget.GetLengthPerPeriod(_leadTrackIndex) / 60.0));
          }
          else
          {
            Result.Status = ResultStatus.Success;
          }

          // A Warning still ends DONE; only a CANCELING status ends CANCELED.
          Status = LinearisationStatus.DONE;
        }
        else
        {
          Status = LinearisationStatus.CANCELED;
        }
      }
    }
  }
}
