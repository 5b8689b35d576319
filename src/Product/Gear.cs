/*
 * Specialises a target as a toothed gear measured in degrees, where each track's period value acts
 * as its tooth count. Unlike the code wheel, it uses the smallest period value for speed and
 * resolution, and it reports no spiral or lead track.
 */
using System;

namespace Quanorix.API.Product
{
  /// <summary>
  /// Represents a gear. Extends Target class. A Target has at least 1 track.
  /// </summary>
  public class Gear : Target
  {
    public Gear(string name) : base(name)
    {
      PositionUnit = "°";
      TargetUnit = " ";
      ResolutionUnit = " ";
      ResolutionDescription = "Number of teeth";
      RefEncResolutionUnit = " ";
      RefEncResolutionDescription = "Increments per revolution";
      SpeedUnit = "RPM";
    }
    public override string AxisTitleString { get { return "angle [" + PositionUnit + "]"; } }
    public override double TrackRatio1Div0 { get { return 1; } }
    public override int SpiralTrackIndex { get { return -1; } } // N/A
    public override int LeadTrackIndex { get { return -1; } } // N/A
    public override string GetMaxSpeedString(byte option, double maxFreq)
    {
      double minPer = double.MaxValue;
      foreach (TargetTrack track in Tracks)
        minPer = Math.Min(minPer, track.PeriodValue);
      // Multiplies the smallest period value by maxFreq and divides by one million, shown with
      // three decimals.
      return string.Format("{0} - {1:F3} [{2}]", option, (minPer * maxFreq) / 1000000, SpeedUnit);
    }
    public override string GetResolutionString(byte option)
    {
      double minPer = double.MaxValue;
      foreach (TargetTrack track in Tracks)
        minPer = Math.Min(minPer, track.PeriodValue);
      // Halves the smallest period value once per option step, e.g. 64 at option 3 gives 8.000.
      return string.Format("{0} - {1:F3} [{2}]", option, minPer / Math.Pow(2, option), ResolutionUnit);
    }
    public override double GetLengthPerPeriod(int trackIndex = 0)
    {
      // Degrees per tooth, e.g. 60 teeth gives 6.
      if (trackIndex < Tracks.Count)
        return 360.0 / Tracks[trackIndex].PeriodValue;
      else
        throw new Exception("Query for inexistant track");
    }
  }
}
