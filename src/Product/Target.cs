/*
 * Abstract base for encoder targets such as scales, codewheels and gears. It holds a name,
 * description, image, unit labels and a list of tracks with period values and standard LUTs.
 * FromDatabase reads one Targets row, picks the concrete subclass from its type column, and loads
 * tracks from the stored target file. Subclasses set the unit labels in their constructors and
 * supply track ratios, track indices and formatted speed and resolution strings. Equality and
 * hashing use Name alone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

using Quanorix.API.Database;
using Quanorix.API.Definitions;
using Quanorix.API.Hardware;
using Quanorix.API.Utils;
using Quanorix.API.FileImport;

namespace Quanorix.API.Product
{
    public abstract class Target : DataBlob
    {
        private List<TargetTrack> _tracks = new List<TargetTrack>();

        /// <summary>
        /// Only Name is set here; Description, Image and Tracks are filled in by FromDatabase.
        /// </summary>
        public Target(string targetName)
        {
            Name = targetName;
        }

        public string Name { get; private set; }
        public string Description { get; private set; }

        public string PositionUnit { get; protected set; }
        public string TargetUnit { get; protected set; }
        public string ResolutionUnit { get; protected set; }
        public string ResolutionDescription { get; protected set; }
        public string RefEncResolutionUnit { get; protected set; }
        public string RefEncResolutionDescription { get; protected set; }
        public string SpeedUnit { get; protected set; }

        public Image Image { get; private set; }

        public List<TargetTrack> Tracks
        {
            get { return _tracks; }
            private set { _tracks = value; }
        }

        #region abstract properties

        public abstract double TrackRatio1Div0 { get; }

        public abstract int SpiralTrackIndex { get; }

        public abstract int LeadTrackIndex { get; }

        public Fraction TrackFraction1Div0
        {
            get { return new Fraction(TrackRatio1Div0, 0.0004); }
        }

        public Dictionary<string, EncoderLUT> SingleTrackStandardLUTs
        {
            get
            {
                // Only the first track is used. An empty Tracks list makes the indexer throw,
                // while the null-conditional only covers a null first element.
                return Tracks[0]?.StandardLUTs;
            }
        }

        public double SingleTrackPeriodValue
        {
            // Reads 0 when the first track is null, and the setter does nothing in that case.
            get { return Tracks[0]?.PeriodValue ?? 0; }
            set { if (Tracks[0] != null) { Tracks[0].PeriodValue = value; } }
        }

        #endregion

        #region public methods

        /// <summary>
        /// returns axis title
        /// </summary>
        public virtual string AxisTitleString { get { return string.Empty; } }

        /// <summary>
        /// Keys are classified through StdLutDefinitions. Returns false as soon as a key with the
        /// given air gap range and rotation has a non-null LUT, and true otherwise, including when
        /// no key matches.
        /// </summary>
        public bool HasNoStandardLUT(AirGapRangeEnum airGap, bool IsRot180)
        {
            foreach (KeyValuePair<string, EncoderLUT> kvp in SingleTrackStandardLUTs)
            {
                if (StdLutDefinitions.GetAirGapRange(kvp.Key) == airGap && StdLutDefinitions.IsRot180(kvp.Key) == IsRot180)
                {
                    if (kvp.Value != null) { return false; }
                }
            }

            return true;
        }

        public bool HasNoStandardLUT(LUTOptionCodeEnum lutOptionCode)
        {
            foreach (KeyValuePair<string, EncoderLUT> kvp in SingleTrackStandardLUTs)
            {
                // Null entries are skipped, and a match on the LUT option code returns false.
                if (kvp.Value != null) { if (kvp.Value.LUTOption.Code == (int)lutOptionCode) { return false; } }
            }

            return true;
        }

        /// <summary>
        /// gets a specific target from the database
        /// </summary>
        /// <param name="targetName">name of the target</param>
        /// <returns></returns>
        public static Target FromDatabase(string targetName)
        {
            Target target = null;
            // Single quotes in the name are doubled so it stays inside the SQL literal; because
            // the match uses LIKE, % and _ act as wildcards. A null name gives "like ''". With no
            // matching row, null is returned.
            System.Data.DataRow row = ProductDatabase.Instance.SelectFirst(string.Format("* FROM Targets WHERE TargetName like '{0}'", targetName?.Replace("'", "''")));
            if (row != null)
            {
                // A missing TargetTypeID reads as 0, and a missing Image reads as an empty array,
                // which skips image loading.
                TargetTypeEnum typ = (TargetTypeEnum)DatabaseConnector.GetRowValue<int>(row, "TargetTypeID", 0);
                byte[] img = DatabaseConnector.GetRowValue<byte[]>(row, "Image", new byte[0]);

                switch (typ)
                {
                    case TargetTypeEnum.SCALE:
                        target = new Scale(targetName);
                        break;
                    case TargetTypeEnum.CODEWHEEL:
                        target = new Codewheel(targetName);
                        break;
                    case TargetTypeEnum.GEAR:
                        target = new Gear(targetName);
                        break;
                }

                target.Description = DatabaseConnector.GetRowValue<string>(row, "Description", string.Empty);
                if (img.Length != 0)
                {
                    target.Image = System.Drawing.Image.FromStream(new MemoryStream(img));
                }

                string file = DatabaseConnector.GetRowValue<string>(row, "TargetFile", string.Empty);

                TargetFileReader tReader = new TargetFileReader();
                // Tracks are replaced by those parsed from the target file; the rest of the
                // reader's result is dropped.
                target.Tracks = tReader.Read(StringToBlobArray(file), 0).Tracks;
            }
            return target;
        }

        public override string ToString()
        {
            return Name + "\n" + Description;
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Compares Name only, which matches GetHashCode.
            return obj is Target && (obj as Target).Name == Name;
        }

        /// <summary>
        /// returns maximum speed formatted description string
        /// </summary>
        /// <param name="option"></param>
        /// <param name="maxFreq"></param>
        /// <returns></returns>
        public abstract string GetMaxSpeedString(byte option, double maxFreq);
        /// <summary>
        /// returns resolution formatted description string
        /// </summary>
        /// <param name="option"></param>
        /// <returns></returns>
        public abstract string GetResolutionString(byte option);
        /// <summary>
        /// returns length per period for given track
        /// </summary>
        /// <param name="trackIndex"></param>
        /// <returns></returns>
        public abstract double GetLengthPerPeriod(int trackIndex);

        #endregion
    }
}
