/*
 * Linear scale target in micrometre units that derives track roles and display strings from the
 * track period values loaded by Target. The smallest period marks the lead track, and the first
 * period above 2400 marks the spiral track. The shortest period drives the speed and resolution
 * strings.
 */
using csem.DataBinding;
using System;
using System.Linq;
using Quanorix.API.Database;
using Quanorix.API.Definitions;
using Quanorix.API.Hardware;
using Quanorix.API.Utils;

namespace Quanorix.API.Product
{
    public class Scale : Target
    {
        public Scale(string name)
            : base(name)
        {
            PositionUnit = "um";
            TargetUnit = "um";
            ResolutionUnit = "um";
            ResolutionDescription = "Period length";
            RefEncResolutionUnit = "um";
            RefEncResolutionDescription = "Resolution";
            SpeedUnit = "m/s";
        }

        #region abstracts

        /// <summary>
        /// returns axis title with position unit
        /// </summary>
        public override string AxisTitleString { get { return "position [" + PositionUnit + "]"; } }

        public override double TrackRatio1Div0
        {
            // Needs a second track with a period above 1000, otherwise the result is 1; periods
            // 3000 and 1500 give 2.
            get { return Tracks.Count > 1 && Tracks[1].PeriodValue > 1000 ? Tracks[0].PeriodValue / Tracks[1].PeriodValue : 1; }
        }

        public override int SpiralTrackIndex
        {
            get
            {
                for (int i = 0; i < Tracks.Count; i++)
                {
                    if (Tracks[i].PeriodValue > 2400) { return i; }
                }

                // Returns -1 when no track exceeds 2400, including when there are no tracks.
                return -1;
            }
        }

        public override int LeadTrackIndex
        {
            get
            {
                // The first smallest period wins ties, and with no tracks index 0 is returned.
                double val = double.MaxValue; int ind = 0;

                for (int i = 0; i < Tracks.Count; i++)
                {
                    if (Tracks[i].PeriodValue < val)
                    {
                        val = Tracks[i].PeriodValue;
                        ind = i;
                    }

                }

                return ind;
            }
        }

        /// <summary>
        /// returns maximum speed formatted description string
        /// </summary>
        /// <param name="option">max speed option</param>
        /// <param name="maxFreq"></param>
        /// <returns></returns>
        public override string GetMaxSpeedString(byte option, double maxFreq)
        {
            double length_per_period = double.MaxValue; //shortest period
            foreach (TargetTrack track in Tracks) { length_per_period = Math.Min(length_per_period, track.PeriodValue); } //shortest period

            // Shortest period in um times frequency in Hz, divided by 1e6, gives m/s: 20 um at
            // 500000 Hz with option 3 gives "3 - 10.000 [m/s]". With no tracks the period stays
            // double.MaxValue.
            return string.Format("{0} - {1:F3} [{2}]", option, (length_per_period * maxFreq / 1000000), SpeedUnit);
        }

        /// <summary>
        /// returns length per period for given track
        /// </summary>
        /// <param name="trackIndex">track index</param>
        /// <returns></returns>
        public override double GetLengthPerPeriod(int trackIndex = 0)
        {
            if (trackIndex < Tracks.Count)
            {
                // A negative index passes this check, and the list indexer throws instead.
                return Tracks[trackIndex].PeriodValue;
            }
            else { throw new Exception("Query for inexistant track"); }
        }


        #endregion

        /// <summary>
        /// returns resolution formatted description string
        /// </summary>
        /// <param name="option">resolution option</param>
        /// <returns></returns>
        public override string GetResolutionString(byte option)
        {
            double length_per_period = double.MaxValue; //shortest period
            foreach (TargetTrack track in Tracks) { length_per_period = Math.Min(length_per_period, track.PeriodValue); } //shortest period

            // Each option step halves the shortest period, so 20 um at option 4 gives "4 - 1.250
            // [um]".
            return string.Format("{0} - {1:F3} [{2}]", option, (length_per_period / Math.Pow(2, option)), ResolutionUnit);
        }
    }
}
