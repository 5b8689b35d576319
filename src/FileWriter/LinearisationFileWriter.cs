/*
 * Writes a linearisation result as version 1.0 CSV text into the inherited CSVStringBuilder, with
 * one value column for each of up to three tracks. saveToFile checks the version given to the
 * constructor and passes the work to saveToFile1_0. That method appends rows in a fixed order:
 * timestamp and encoder configuration, LUT values, target and reference resolution, measurement
 * settings, non-linearity figures, fit parameters and finally the measured point table. Positions,
 * periods and fit parameters are formatted with the invariant culture, so a local comma decimal
 * separator cannot split a cell. Many reads go through null-conditional chains, so a missing part
 * of the result leaves an empty cell or a placeholder.
 */
using Quanorix.API.Exceptions;
using Quanorix.API.Hardware;
using Quanorix.API.Linearisation;
using Quanorix.API.Product;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Quanorix.API.FileWriter
{
    /// <summary>
    /// Supplies only the row layout on top of CSVFileWriterBase; the version goes to the base as an
    /// int and is compared back through the inherited Version property.
    /// </summary>
    public class LinearisationFileWriter : CSVFileWriterBase<LinearisationBase>
    {

        /// <summary>
        /// The constructor casts these members to int, so VER_1_0 is passed as 0, and saveToFile
        /// compares Version against the same cast.
        /// </summary>
        public enum LinearisationCSVVerison
        {
            VER_1_0
        };

        public LinearisationFileWriter(LinearisationCSVVerison version) : base((int)version)
        {
        }

        /// <summary>
        /// Any Version other than VER_1_0, such as an int cast from an undefined enum value, makes
        /// this throw AssistException before any row is appended.
        /// </summary>
        protected override void saveToFile(LinearisationBase result)
        {
            if (Version == (int)LinearisationCSVVerison.VER_1_0) saveToFile1_0(result);
            else throw new AssistException("Measurement CSV File Version not supported. Cannot save data.");
        }

        /// <summary>
        /// In the per-track rows, each absent track still gets its separating comma, so the column
        /// count stays the same. For example, a one-track LUT row reads "LUT Value 0, 12, , ".
        /// </summary>
        private void saveToFile1_0(LinearisationBase result)
        {
            // hasTrack1 and hasTrack2 gate every column for track 1 and track 2, so indexing
            // [1] or [2] is reached only when AllTracksResult has that many entries.
            bool hasTrack1 = result?.AllTracksResult.Count > 1;
            bool hasTrack2 = result?.AllTracksResult.Count > 2;
            // The hasTrack flags only say that a track entry exists. The trackNHasPoints flags also
            // require that the track has measured points, and only the non-linearity rows check
            // them, so a track with no points gets empty non-linearity cells.
            bool track1HasPoints = hasTrack1 && result?.AllTracksResult[1].Points.Count > 0;
            bool track2HasPoints = hasTrack2 && result?.AllTracksResult[2].Points.Count > 0;

            // No culture is passed, so the "/" and ":" placeholders in these format strings become
            // the current culture's date and time separators. With a null result the row is only
            // the label, because concatenating a null string adds nothing.
            CSVStringBuilder.AppendLine("Date, " + result?.Result.TimeStamp.ToString("yyyy/MM/dd"));
            CSVStringBuilder.AppendLine("Time, " + result?.Result.TimeStamp.ToString("HH:mm:ss"));
            // Each configuration row falls back to "N/A", or to "-" for the serial numbers, when
            // result or a null-conditional link in its chain is null.
            CSVStringBuilder.AppendLine("Encoder Configuration, " + (result?.Result.SingleTrackConfiguration.ToString() ?? "N/A"));
            CSVStringBuilder.AppendLine("Serial Number 1, " + (result?.Result.SingleTrackConfiguration.SN.SN1.ToString() ?? "-"));
            CSVStringBuilder.AppendLine("Serial Number 2, " + (result?.Result.SingleTrackConfiguration.SN.SN2.ToString() ?? "-"));
            CSVStringBuilder.AppendLine("Serial Number 3, " + (result?.Result.SingleTrackConfiguration.SN.SN3.ToString() ?? "-"));
            CSVStringBuilder.AppendLine("A - Orientation, " + (result?.Result.SingleTrackConfiguration.Core?.Orientation?.ToString() ?? "N/A"));
            CSVStringBuilder.AppendLine("BB - MaxSpeed, " + (result?.Result.SingleTrackConfiguration.Core?.MaxSpeed?.ToString() ?? "N/A"));
            CSVStringBuilder.AppendLine("CC - Resolution, " + (result?.Result.SingleTrackConfiguration.Core?.Resolution?.ToString() ?? "N/A"));
            CSVStringBuilder.AppendLine("D - LUT, " + (result?.Result.SingleTrackConfiguration.LUT?.LUTOption?.ToString() ?? "N/A"));
            CSVStringBuilder.AppendLine("E - Supply, " + (result?.Result.SingleTrackConfiguration.Core?.Voltage?.ToString() ?? "N/A"));

            // The row count comes from the LUT on Result, but the values are read from the
            // AllTracksResult entries at the same index, so those LUTs need at least as many
            // entries. Four entries give rows "LUT Value 0" to "LUT Value 3". A null LUT or
            // Entries makes the comparison false, and no LUT rows are written.
            for (int i = 0; i < result?.Result.SingleTrackConfiguration.LUT?.Entries?.Length; i++)
                CSVStringBuilder.AppendLine($"LUT Value {i}, {result?.AllTracksResult[0].SingleTrackConfiguration.LUT.Entries[i].DecValue ?? 0}, " +
                    ((hasTrack1) ? result?.AllTracksResult[1].SingleTrackConfiguration.LUT.Entries[i].DecValue.ToString() ?? "" : "") + ", " +
                    ((hasTrack2) ? result?.AllTracksResult[2].SingleTrackConfiguration.LUT.Entries[i].DecValue.ToString() ?? "" : "")
                    );



            CSVStringBuilder.AppendLine("Target, " + (result?.Result.SingleTrackConfiguration.Core.Target?.Name ?? "Unknown"));
            // The label falls back to "Target Period" when the target has no
            // ResolutionDescription. Each track's period comes from Target.Tracks at the track
            // index and is followed by the shared unit in brackets.
            CSVStringBuilder.AppendLine((result?.Result.SingleTrackConfiguration.Core.Target?.ResolutionDescription ?? "Target Period") +
                ", " + (result?.Result.SingleTrackConfiguration.Core.Target?.Tracks[0].PeriodValue.ToString(CultureInfo.InvariantCulture) ?? "Unknown") + " [" + (result?.Result.SingleTrackConfiguration.Core.Target?.ResolutionUnit ?? "-") + "],"
                + ((hasTrack1) ? (result?.Result.SingleTrackConfiguration.Core.Target?.Tracks[1].PeriodValue.ToString(CultureInfo.InvariantCulture) ?? "Unknown") + " [" + (result?.Result.SingleTrackConfiguration.Core.Target?.ResolutionUnit ?? "-") + "]" : "")
                + ","
                + ((hasTrack2) ? (result?.Result.SingleTrackConfiguration.Core.Target?.Tracks[2].PeriodValue.ToString(CultureInfo.InvariantCulture) ?? "Unknown") + " [" + (result?.Result.SingleTrackConfiguration.Core.Target?.ResolutionUnit ?? "-") + "]" : "")
            );
            // The reference resolution is read from InterfaceBoard.Instance at save time, not from
            // result; only its unit comes from the target.
            CSVStringBuilder.AppendLine($"Reference Resolution, {InterfaceBoard.Instance?.ReferenceEncoderResolution.ToString(CultureInfo.InvariantCulture)} [{result?.Result.SingleTrackConfiguration.Core.Target?.RefEncResolutionUnit}]");

            CSVStringBuilder.AppendLine("Sampling, " + (result?.Configuration?.Mode.ToString() ?? "N/A"));
            CSVStringBuilder.AppendLine("Method, " + (result?.Configuration?.Method.ToString() ?? "N/A"));
            // TrackDirection and TrackInvert are indexed by the same track numbers as
            // AllTracksResult and use the same hasTrack guards.
            CSVStringBuilder.AppendLine("Direction, " + (result?.Configuration?.TrackDirection[0].ToString() ?? "N/A") + ", "
                + ((hasTrack1) ? result?.Configuration?.TrackDirection[1].ToString() ?? "N/A" : "") + ", "
                + ((hasTrack2) ? result?.Configuration?.TrackDirection[2].ToString() ?? "N/A" : "")
            );
            CSVStringBuilder.AppendLine("Inverted, " + (result?.Configuration?.TrackInvert[0].ToString() ?? "N/A") + ", "
                + ((hasTrack1) ? result?.Configuration?.TrackInvert[1].ToString() ?? "N/A" : "") + ", "
                + ((hasTrack2) ? result?.Configuration?.TrackInvert[2].ToString() ?? "N/A" : "")
            );

            // Every non-linearity cell is prefixed with this symbol and formatted "F3". A value of
            // 0.01234 is written as ±0.012, followed by the position unit in brackets.
            char deltaSymbol = '±';
            // A new linearisation gets two rows, using NonLinearityPrior for before and
            // NonLinearityPost for after. Any other goal gets a single evaluation row from
            // NonLinearityPost. A null result takes the else branch, where the first cell becomes
            // ±N/A and the track cells stay empty.
            if (result != null && result.Configuration.Goal == LinearisationConfiguration.GoalEnum.NEW_LINEARISATION)
            {
                CSVStringBuilder.AppendLine($"Non-linearity before linearisation, {deltaSymbol}{result?.NonLinearityPrior(0).ToString("F3", CultureInfo.InvariantCulture) ?? "N/A"} [{result?.Result.SingleTrackConfiguration.Core.Target?.PositionUnit ?? "N/A"}], " +
                    ((track1HasPoints) ? $"{deltaSymbol}{result?.NonLinearityPrior(1).ToString("F3", CultureInfo.InvariantCulture) ?? "N/A"} [{result?.Result.SingleTrackConfiguration.Core.Target?.PositionUnit ?? "N/A"}]" : "") + "," +
                    ((track2HasPoints) ? $"{deltaSymbol}{result?.NonLinearityPrior(2).ToString("F3", CultureInfo.InvariantCulture) ?? "N/A"} [{result?.Result.SingleTrackConfiguration.Core.Target?.PositionUnit ?? "N/A"}]" : "")
                );
                CSVStringBuilder.AppendLine($"Non-linearity after linearisation, {deltaSymbol}{result?.NonLinearityPost(0).ToString("F3", CultureInfo.InvariantCulture) ?? "0.0"} [{result?.Result.SingleTrackConfiguration.Core.Target?.PositionUnit ?? "N/A"}]," +
                    ((track1HasPoints) ? $"{deltaSymbol}{result?.NonLinearityPost(1).ToString("F3", CultureInfo.InvariantCulture) ?? "N/A"} [{result?.Result.SingleTrackConfiguration.Core.Target?.PositionUnit ?? "N/A"}]" : "") + "," +
                    ((track2HasPoints) ? $"{deltaSymbol}{result?.NonLinearityPost(2).ToString("F3", CultureInfo.InvariantCulture) ?? "N/A"} [{result?.Result.SingleTrackConfiguration.Core.Target?.PositionUnit ?? "N/A"}]" : "")
                );
            }
            else
            {
                CSVStringBuilder.AppendLine($"Non-linearity evaluation result, {deltaSymbol}{result?.NonLinearityPost(0).ToString("F3", CultureInfo.InvariantCulture) ?? "N/A"} [{result?.Result.SingleTrackConfiguration.Core.Target?.PositionUnit ?? "N/A"}]," +
                    ((track1HasPoints) ? $"{deltaSymbol}{result?.NonLinearityPost(1).ToString("F3", CultureInfo.InvariantCulture) ?? "N/A"} [{result?.Result.SingleTrackConfiguration.Core.Target?.PositionUnit ?? "N/A"}]" : "") + "," +
                    ((track2HasPoints) ? $"{deltaSymbol}{result?.NonLinearityPost(2).ToString("F3", CultureInfo.InvariantCulture) ?? "N/A"} [{result?.Result.SingleTrackConfiguration.Core.Target?.PositionUnit ?? "N/A"}]" : "")
                );
            }
            // The row count follows result.Parameters, while each cell comes from
            // AllTracksParameters for its track at the same index.
            for (int i = 0; i < result?.Parameters.Length; i++)
                CSVStringBuilder.AppendLine($"Fit Parameter {i}, {result?.AllTracksParameters[0][i].ToString(CultureInfo.InvariantCulture)}, {((hasTrack1) ? result?.AllTracksParameters[1][i].ToString(CultureInfo.InvariantCulture) ?? "" : "")}, {((hasTrack2) ? result?.AllTracksParameters[2][i].ToString(CultureInfo.InvariantCulture) ?? "" : "")}");

            // Numbers the samples continuously across clusters in the single-track table; the
            // multi-track table uses its row index instead.
            int seriesPoint = 0;
            // With exactly one track, the table reads MeasurementClusters and writes a constant 0
            // in the Sensor 2 and Sensor 3 columns. Any other count takes the multi-track layout.
            // A null result also goes there and writes only the header, since its track loop never
            // runs.
            if (result?.AllTracksResult.Count == 1)
            {
                CSVStringBuilder.AppendLine($"Sample, Reference Value, Sensor 1 Value, Sensor 2 Value, Sensor 3 Value");
                // Clusters are ordered by Quanorix position and points within each cluster by
                // reference position, so sample numbers follow that combined order.
                foreach (var cluster in result?.MeasurementClusters.Values.OrderBy(x => x.QuanorixPosition))
                    foreach (var point in cluster.Points.OrderBy(x => x.ReferencePosition))
                        CSVStringBuilder.AppendLine($"{seriesPoint++},{point.ReferencePosition.ToString(CultureInfo.InvariantCulture)},{point.QuanorixPosition.ToString(CultureInfo.InvariantCulture)}, 0, 0");
            }
            else
            {
                CSVStringBuilder.AppendLine($"Sample, Reference1 Value, Sensor 1 Value, Reference 2 Value, Sensor 2 Value, Reference 3 Value, Sensor 3 Value");
                // Holds one flattened list of (reference, measured) pairs for each track, so rows
                // can be indexed by position in each list.
                List<List<(double refPos, double measPos)>> dataSets = new List<List<(double refPos, double measPos)>>();
                // Tracks the longest track list, which sets how many table rows are written.
                int maxDataSetLength = 0;
                // Each track's clusters are sorted by Quanorix position, and each cluster's points
                // by reference position, so that row i lines up by order across tracks rather than
                // by equal positions.
                for (int track = 0; track < result?.AllTracksMeasurementClusters.Count; track++)
                {
                    List<(double, double)> dataSet = new List<(double, double)>();
                    foreach (var cluster in result?.AllTracksMeasurementClusters[track].Values.OrderBy(x => x.QuanorixPosition))
                        foreach (var point in cluster.Points.OrderBy(x => x.ReferencePosition))
                            dataSet.Add((point.ReferencePosition, point.QuanorixPosition));
                    dataSets.Add(dataSet); maxDataSetLength = System.Math.Max(dataSet.Count, maxDataSetLength);
                }
                // Shorter tracks run out before the last row and leave empty cells. With 5 points
                // on track 0 and 3 on track 1, rows 3 and 4 have empty track-1 cells.
                for (int i = 0; i < maxDataSetLength; i++)
                {
                    // Track 0 has no hasTrack guard because the multi-track branch is only
                    // reached when more than one track result exists, so dataSets[0] is always
                    // present here.
                    bool existSensor1 = i < dataSets[0].Count;
                    bool existSensor2 = hasTrack1 && i < dataSets[1].Count;
                    bool existSensor3 = hasTrack2 && i < dataSets[2].Count;
                    CSVStringBuilder.AppendLine($"{i}, {(existSensor1 ? dataSets[0][i].refPos.ToString(CultureInfo.InvariantCulture) : "")}, {(existSensor1 ? dataSets[0][i].measPos.ToString(CultureInfo.InvariantCulture) : "")}, " +
                        $"{(existSensor2 ? dataSets[1][i].refPos.ToString(CultureInfo.InvariantCulture) : "")}, {(existSensor2 ? dataSets[1][i].measPos.ToString(CultureInfo.InvariantCulture) : "")}, " +
                        $"{(existSensor3 ? dataSets[2][i].refPos.ToString(CultureInfo.InvariantCulture) : "")}, {(existSensor3 ? dataSets[2][i].measPos.ToString(CultureInfo.InvariantCulture) : "")}");
                }
            }
        }
    }
}
