using System.Collections.Generic;
using csem.DataBinding;

namespace Quanorix.API.Linearisation
{
    public class LinearisationConfiguration : NotifyPropertyChanged
    {
        #region Constructor

        /// <summary>
        /// One track entry is created by default. Callers with more tracks must call
        /// InitializeLists, and SingleTrack* read entry 0.
        /// </summary>
        public LinearisationConfiguration(int nbrOfTracks = 1)
            : base(null)
        {
			InitializeLists(nbrOfTracks);
        }

        /// <summary>
        /// The lists are cleared and rebuilt, so earlier per-track settings are lost and every
        /// track gets false and UNDEFINED again.
        /// </summary>
        public void InitializeLists(int nbrOfTracks)
        {
            if(TrackInvert != null)
            TrackInvert.Clear();
            if (TrackDirection != null)
			TrackDirection.Clear();
			for (int i = 0; i < nbrOfTracks; i++)
			{
				TrackInvert.Add(false);
				TrackDirection.Add(LinearisationDirectionEnum.UNDEFINED);
			}
        }
        #endregion

        #region proporties
        /// <summary>
        /// In MANUAL mode the repetitions are twice this order, so 8 gives 16.
        /// </summary>
        public int PolynominalOrder { get; set; } = 8;
        public List<bool> TrackInvert = new List<bool>();
        public List<LinearisationDirectionEnum> TrackDirection = new List<LinearisationDirectionEnum>();
        #endregion

        #region Enums

        public enum GoalEnum
        {
            NEW_LINEARISATION,   // Define a new linearisation, order and repetitions
            VERIFICATION        // Verify the currently stored linearisation
        }

        // Method for linearisation. 
        public enum MethodEnum
        {
            AUTOMATIC,  // Written to device (AGC off)
            MANUAL,     // Written to device (AGC off)
            FILE        // Not written to device (Keep AGC active)
        };

        public enum ReferenceForLinEnum
        {
            EXTERNALREFERENCE,  // External reference from linear or rotary encoder
            AUTOCALIBRATION     // Only valid for CRIO II (R) and (L) interfaces!
        }

        public enum IndexConnectionEnum
        {
            CONNECTED,
            NOT_CONNECTED
        };

        public enum ModeEnum
        {
            CONTINUOUS,     // true continuous motion
            TRIGGERED,      // resetUponIndex triggered continuous motion
            AUTOCALIB,      // self-calibration of two tracks, no reference
            IN_RANGE,       // verification inside the measuring range
            AUTOMATIC       // absolute automatic linearisation
        };

        public enum LinearisationDirectionEnum
        {
            UNDEFINED,
            POSITIVE,
            NEGATIVE
        }
        #endregion

        #region Members

        private GoalEnum _goal;
        private MethodEnum _method;
        private ReferenceForLinEnum _refForLin;
        private bool _eccCorrEnable = true;
        private IndexConnectionEnum _indexConnection;
        private ModeEnum _mode;
        private int _reps = 4;

        #endregion

        #region Properties

        /// <summary>
        /// The <see cref="GoalEnum"/> describes what the linearisation is used for.
        /// </summary>
        public GoalEnum Goal
        {
            get
            {
                return _goal;
            }
            set
            {
                ChangeProperty(ref _goal, value);
            }
        }

	    /// <summary>
        /// The <see cref="MethodEnum"/> describes how the linearisation will be made.
        /// </summary>
        public MethodEnum Method
        {
            get
            {
                return _method;
            }
	        set
	        {
				// The repetitions are set before the method value is stored, so setting MANUAL
				// uses whatever PolynominalOrder holds at that moment. FILE leaves the repetitions
				// unchanged.
				switch (value)
				{
					case MethodEnum.AUTOMATIC:
						LeadTrackRepetitions = 4;
						break;
					case MethodEnum.MANUAL:
						LeadTrackRepetitions = (PolynominalOrder * 2);
						break;
				}
				ChangeProperty(ref _method, value);
	        }
        }

        /// <summary>
        /// The <see cref="ReferenceForLinEnum"/> describes if the reference is external or from autocalibration.
        /// </summary>
        public ReferenceForLinEnum RefForLin
        {
            get
            {
                return _refForLin;
            }
            set
            {
                ChangeProperty(ref _refForLin, value);
            }
        }

        /// <summary>
        /// The <see cref="EccCorrEnable"/> describes if the eccentricity should be compensated.
        /// </summary>
        public bool EccCorrEnable
        {
            get
            {
                return _eccCorrEnable;
            }
            set
            {
                ChangeProperty(ref _eccCorrEnable, value);
            }
        }

        public IndexConnectionEnum IndexConnection
        {
            get
            {
                return _indexConnection;
            }
            set
            {
                ChangeProperty(ref _indexConnection, value);
            }
        }

        public ModeEnum Mode
        {
            get
            {
                return _mode;
            }
            set
            {
                ChangeProperty(ref _mode, value);
            }
        }

        public int LeadTrackRepetitions
        {
            get
            {
                return _reps;
            }
            set
            {
                ChangeProperty(ref _reps, value);
            }
        }

		/// <summary>
		/// These throw when the lists are empty, for example after InitializeLists(0).
		/// </summary>
		public bool SingleTrackInvert { get { return TrackInvert[0]; } set { TrackInvert[0] = value; } }
		public LinearisationDirectionEnum SingleTrackDirection { get { return TrackDirection[0]; } set { TrackDirection[0] = value; } }

		#endregion
	}
}
