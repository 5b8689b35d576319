/*
 * Specialises a target as a rotating wheel, with positions in degrees and speed in revolutions per
 * minute. Speed, resolution and angle-per-period figures are derived from the period counts of its
 * tracks, and the largest count drives the speed and resolution strings.
 */
using System;

namespace Quanorix.API.Product
{
  /// <summary>
  /// Represents a Code Wheel. Extends Target class. A Target has at least 1 track.
  /// </summary>
  public class Codewheel : Target
  {
    public Codewheel(string name) : base(name)
    {
      PositionUnit = "°";
      TargetUnit = " ";
      ResolutionUnit = "CPR";
      ResolutionDescription = "Periods per revolution";
      RefEncResolutionUnit = " ";
      RefEncResolutionDescription = "Increments per revolution";
      SpeedUnit = "RPM";
    }
    public override string AxisTitleString { get { return "angle [" + PositionUnit + "]"; } }
    public override double TrackRatio1Div0
    {
      // Ratio of the period counts of track 1 to track 0. It falls back to 1 when there is only
      // one track or when track 0's count is not above 0.9, which also avoids dividing by zero.
      get => (Tracks.Count > 1 && Tracks[0].PeriodValue > 0.9) ? Tracks[1].PeriodValue / Tracks[0].PeriodValue : 1;
    }
    public override int SpiralTrackIndex
    {
      get
      {
        // Returns the first track with fewer than 9 periods, or -1 when no track qualifies.
        for (int i = 0; i < Tracks.Count; i++)
          if (Tracks[i].PeriodValue < 9)
            return i;
        return -1;
      }
    }
    public override int LeadTrackIndex
    {
      get
      {
        // Picks the track with the most periods; ties keep the earlier index, and an empty list or
        // all non-positive counts yield 0.
        double maxPer = 0;
        int maxPerIndex = 0;
        for (int i = 0; i < Tracks.Count; i++)
          if (Tracks[i].PeriodValue > maxPer)
          {
            maxPer = Tracks[i].PeriodValue;
            maxPerIndex = i;
          }
        return maxPerIndex;
      }
    }
    public override string GetMaxSpeedString(byte option, double maxFreq)
    {
      double maxPer = double.MinValue;
      foreach (TargetTrack track in Tracks)
        maxPer = Math.Max(maxPer, track.PeriodValue);
      // Speed is 60 times the frequency divided by the largest period count, e.g. a maxFreq of
      // 10000 over 2500 periods gives 240.
      return string.Format("{0} - {1:F0} [{2}]", option, 60.0 * maxFreq / maxPer, SpeedUnit);
    }
    public override string GetResolutionString(byte option)
    {
      double maxPer = double.MinValue;
      foreach (TargetTrack track in Tracks)
        maxPer = Math.Max(maxPer, track.PeriodValue);
      // Scales the largest period count by 2^(option-2), so option 2 keeps it unchanged, e.g. 1024
      // periods at option 4 gives 4096.
      return string.Format("{0} - {1:F0} [{2}]", option, maxPer * Math.Pow(2, option - 2), ResolutionUnit);
    }
    public override double GetLengthPerPeriod(int trackIndex = 0)
    {
      // Degrees per period, e.g. 3600 periods gives 0.1.
      if (trackIndex < Tracks.Count)
        return 360.0 / Tracks[trackIndex].PeriodValue;
      else
        throw new Exception("Query for inexistant track");
    }
  }
}
