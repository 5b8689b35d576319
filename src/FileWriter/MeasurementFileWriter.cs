/*
 * Writes a measurement result as CSV text into the base class's CSVStringBuilder in the layout of
 * format version 1.0. saveToFile checks the version given to the constructor and dispatches to
 * saveToFile1_0, the only layout. The output holds "label, value" rows for the configuration, a
 * LUT table with one column per chip, target and track periods, then one row per measured point
 * timed from the first point. Missing parts of the configuration print "N/A", "-", "Unknown" or
 * empty cells instead.
 */
using Quanorix.API.Exceptions;
using Quanorix.API.Results;
using System;
using System.Globalization;
using System.Text;

namespace Quanorix.API.FileWriter
{
    public class MeasurementFileWriter : CSVFileWriterBase<MeasurementResult>
    {
        protected override void saveToFile(MeasurementResult result)
        {
            // Version holds the enum value as an int; any value other than VER_1_0 throws
            // AssistException and nothing is appended.
            if (Version == (int) MeasurementCSVVersion.VER_1_0)
            {
                saveToFile1_0(result);
                return;
            }

            throw new AssistException("Measurement CSV File Version not supported. Cannot save data.");
        }

        private void saveToFile1_0(MeasurementResult result)
        {
            // In these custom formats '/' and ':' are replaced by the current culture's date and
            // time separators.
            CSVStringBuilder.AppendLine("Date, " + result.TimeStamp.ToString("yyyy/MM/dd"));
            CSVStringBuilder.AppendLine("Time, " + result.TimeStamp.ToString("HH:mm:ss"));
            CSVStringBuilder.AppendLine("Encoder Configuration, " + (result?.SingleTrackConfiguration?.ToString() ?? "N/A"));
            CSVStringBuilder.AppendLine("Serial Number 1, " + (result?.SingleTrackConfiguration?.SN?.SN1.ToString() ?? "-"));
            CSVStringBuilder.AppendLine("Serial Number 2, " + (result?.SingleTrackConfiguration?.SN?.SN2.ToString() ?? "-"));
            CSVStringBuilder.AppendLine("Serial Number 3, " + (result?.SingleTrackConfiguration?.SN?.SN3.ToString() ?? "-"));
            CSVStringBuilder.AppendLine("A - Orientation, " + (result?.SingleTrackConfiguration?.Core?.Orientation?.ToString() ?? "N/A"));
            CSVStringBuilder.AppendLine("BB - MaxSpeed, " + (result?.SingleTrackConfiguration?.Core?.MaxSpeed?.ToString() ?? "N/A"));
            CSVStringBuilder.AppendLine("CC - Resolution, " + (result?.SingleTrackConfiguration?.Core?.Resolution?.ToString() ?? "N/A"));
            CSVStringBuilder.AppendLine("D - LUT, " + (result?.SingleTrackConfiguration?.LUT?.LUTOption?.ToString() ?? "N/A"));
            CSVStringBuilder.AppendLine("E - Supply, " + (result?.SingleTrackConfiguration?.Core?.Voltage?.ToString() ?? "N/A"));

            string sensor3Header = string.Empty;
            string sensor4Header = string.Empty;


            // The Sensor3 and Sensor4 headers appear only with more than two or three chip
            // configurations; with three chips the row is ", Sensor1, Sensor2, Sensor3, ".
            if ((result?.AllChipConfigurations?.Count ?? 0) > 1)
            {
                sensor3Header = (result?.AllChipConfigurations?.Count ?? 0) > 2 ? "Sensor3" : "";
                sensor4Header = (result?.AllChipConfigurations?.Count ?? 0) > 3 ? "Sensor4" : "";
            }

            CSVStringBuilder.AppendLine(", Sensor1, Sensor2, " + sensor3Header + ", " + sensor4Header);

            // The row count comes from the single-track LUT length; each row prints entry i of
            // each chip's LUT, and chip slots beyond the chip count stay empty.
            for (int i = 0; i < (result?.SingleTrackConfiguration?.LUT?.Entries.Length ?? 0); i++)
            {
                string[] lutValues = new string[4] { "", ",", "", ""};

                for (int j = 0; j < 4; j++)
                {
                    if (j < (result?.AllChipConfigurations?.Count ?? 0))
                        lutValues[j] = result?.AllChipConfigurations[j]?.LUT?.Entries[i].DecValue.ToString() ?? "";
                    else
                        lutValues[j] = "";
                }

                CSVStringBuilder.AppendLine(string.Format("LUT Value {0}, {1}, {2}, {3}, {4}", i, lutValues[0], lutValues[1],
                    lutValues[2], lutValues[3]));
            }
                
            CSVStringBuilder.AppendLine("Target, " + (result?.SingleTrackConfiguration?.Core?.Target?.Name ?? "Unknown"));

            // The track header row is written only when the target has more than one track.
            if ((result?.SingleTrackConfiguration?.Core?.Target?.Tracks?.Count ?? 0) > 1)
            {
                var track3Header = (result?.SingleTrackConfiguration?.Core?.Target?.Tracks?.Count ?? 0) > 2 ? "Track3" : "";
                var track4Header = (result?.SingleTrackConfiguration?.Core?.Target?.Tracks?.Count ?? 0) > 3 ? "Track4" : "";
                CSVStringBuilder.AppendLine(", Track1, Track2, " + track3Header + ", " + track4Header);
            }
            
            string[] periods = new string[4];

            for (int i = 0; i < 4; ++i )
            {
                // Periods use the invariant culture, so the decimal separator is always a point
                // and never a comma that would clash with the CSV separator.
                if (i < (result?.SingleTrackConfiguration?.Core?.Target?.Tracks?.Count ?? 0))
                    periods[i] = result?.SingleTrackConfiguration?.Core?.Target?.Tracks[i]?.PeriodValue.ToString(CultureInfo.InvariantCulture) ?? "";
                else
                    periods[i] = "";
            }

            CSVStringBuilder.AppendLine((result?.SingleTrackConfiguration?.Core?.Target?.ResolutionDescription ?? "Target period") + " [" + 
                (result?.SingleTrackConfiguration?.Core?.Target?.ResolutionUnit.ToString() ?? "-") + "], " + periods[0] + ", " + periods[1] + ", " + periods[2] + ", " + periods[3]);
            CSVStringBuilder.AppendLine(string.Format(CultureInfo.InvariantCulture, "Reference Resolution, {0} [{1}]", result?.ReferenceEncoderResolution,
                result?.SingleTrackConfiguration?.Core?.Target?.RefEncResolutionUnit ?? ""));
            CSVStringBuilder.AppendLine("Sampling, " + (result != null ? result.MeasurementMode.ToString() : "N/A"));
            CSVStringBuilder.AppendLine("Sample, Time [s], Reference Value [" + result?.SingleTrackConfiguration?.Core?.Target?.PositionUnit + "], Sensor 1 Value [" + result?.SingleTrackConfiguration?.Core?.Target?.PositionUnit + 
                "], Sensor 2 Value [" + result?.SingleTrackConfiguration?.Core?.Target?.PositionUnit + "], Sensor 3 Value [" + result?.SingleTrackConfiguration?.Core?.Target?.PositionUnit + "]");
            
            // startDate is taken from the first point, so times are seconds since that sample.
            // Example: points at 10:00:00.000 and 10:00:00.250 give times 0 and 0.25.
            bool firstDate = false;
            var startDate = DateTime.Now;

            int sampleIndex = 0;
            foreach (var p in result?.Points)
            {
                if (!firstDate)
                {
                    startDate = p.Item1;
                    firstDate = true;
                }

                // Item2 to Item5 fill the reference and three sensor columns in header order.
                CSVStringBuilder.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}, {4}, {5}", sampleIndex++, (p.Item1-startDate).TotalSeconds, p.Item2, p.Item3, p.Item4, p.Item5));
            }
        }

        /// <summary>
        /// Its int value goes to the base constructor and is compared in saveToFile.
        /// </summary>
        public enum MeasurementCSVVersion
        {
            VER_1_0 = 0
        }

        public MeasurementFileWriter(MeasurementCSVVersion version) : base((int) version)
        {
            
        }
    }
}
