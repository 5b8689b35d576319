/*
 * One target track with a period value that reports changes through ChangeProperty, a per-track
 * logger named after the track, and its standard LUTs keyed by string.
 */
using csem.DataBinding;
using csem.Log;
using Quanorix.API.Hardware;
using System.Collections.Generic;

namespace Quanorix.API.Product
{
    public class TargetTrack : NotifyPropertyChanged
    {
        public Logger _logger;

        private double _periodValue;

        public TargetTrack(string name) : base(null)
        {
            _logger = new Logger(name);
        }

        public int TrackID { get; set; }

        public double PeriodValue
        {
            get
            {
                return _periodValue;
            }
            set
            {
                ChangeProperty(ref _periodValue, value);
            }
        }

        /// <summary>
        /// A public field, read by Target's standard LUT queries through the first track.
        /// </summary>
        public Dictionary<string, EncoderLUT> StandardLUTs = new Dictionary<string, EncoderLUT>();
    }
}
