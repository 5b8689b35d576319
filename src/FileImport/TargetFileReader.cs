/*
 * Builds a Scale target from lines of the form "Tn<tab>id" that name tracks by database ID. For
 * each accepted line it reads the TargetTracks row and creates a TargetTrack with that row's name
 * and period. It then loads one LUT per standard LUT name from the column of the same name, and
 * LUTs that fail to load are logged and skipped.
 */
using System;
using System.IO;
using Quanorix.API.Database;
using Quanorix.API.Definitions;
using Quanorix.API.Exceptions;
using Quanorix.API.Hardware;
using Quanorix.API.Product;

namespace Quanorix.API.FileImport
{
    public class TargetFileReader : FileReader<Target>
    {
        private Target _target = new Scale("Track Extractor");
        protected override Target fromStreamReader(StreamReader reader, int trackID)
        {
            while (!reader.EndOfStream)
            {
                var line = reader.ReadLine();
                var d = line.Split('\t');
                // Only lines with at least two columns whose first column starts with T are
                // considered.
                if (d.Length > 1 && d[0].Substring(0, 1) == "T")
                {
                    int track;
                    // Only the single character after T is read as the track number, and
                    // out-of-order or repeated lines are skipped without error.
                    if (Int32.TryParse(d[0].Substring(1, 1), out track))
                    {
                        if (track == _target.Tracks.Count + 1)//Tracks are found in order T1, T2 ... TN
                        {
                            // The trackID parameter is overwritten by the ID in column 1, and a
                            // non-numeric ID becomes 0.
                            Int32.TryParse(d[1], out trackID);
                            var trackRow = ProductDatabase.Instance.SelectFirst("* FROM TargetTracks WHERE TrackID=" + trackID);
                            var posiTrack = new TargetTrack(DatabaseConnector.GetRowValue(trackRow, "TrackName", String.Empty));
                            posiTrack.PeriodValue = DatabaseConnector.GetRowValue<int>(trackRow, "PeriodValue", 0);
                            foreach (var stdLutName in StdLutDefinitions.Names)
                            {
                                // An empty column makes loadLUT return null, and that null is
                                // still stored under the LUT's name.
                                var stdLutStringValue = DatabaseConnector.GetRowValue( trackRow, stdLutName, String.Empty);
                                try
                                {
                                    EncoderLUT lut = loadLUT(stdLutStringValue, StdLutDefinitions.GetLutOption(stdLutName));
                                    posiTrack.StandardLUTs.Add(stdLutName, lut);
                                }
                                catch (Exception exception)
                                {
                                    posiTrack._logger.Error(exception.Message);
                                }
                            }
                            _target.Tracks.Add(posiTrack);
                        }
                    }
                }
            }
            return _target;
        }

        /// <summary>
        /// Returns null for null or empty text. Otherwise it builds a LUT marked as coming from a
        /// file, sets the given option and fills it from the text.
        /// </summary>
        private static EncoderLUT loadLUT(string text, LUTOption option)
        {
            if (!String.IsNullOrEmpty(text))
            {
                var lut = new EncoderLUT(ConfigurationLocation.FILE){LUTOption=option};
                lut.FromString(text);
                return lut;
            }
            return null;
        }
    }
}
