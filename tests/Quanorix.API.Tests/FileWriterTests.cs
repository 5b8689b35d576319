/*
 * Covers the CSV writers for measurements and linearisations, and the merging and splitting of XML
 * files. Each test instance gets its own temporary directory, which Dispose removes. Expected
 * lines are compared as exact text, so the constructor pins the invariant culture. InCulture runs
 * a save under de-DE, whose decimal comma would otherwise clash with the comma separator. The
 * linearisation test also reads shared state from InterfaceBoard.Instance and needs
 * SampleProduct.Activate first.
 */
using Quanorix.API.Definitions;
using Quanorix.API.FileWriter;
using Quanorix.API.Hardware;
using Quanorix.API.Linearisation;
using Quanorix.API.Results;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Quanorix.API.Tests
{
    public class FileWriterTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps the directories of different test instances apart; xUnit makes
        /// one instance per test, so Dispose removes only that test's files.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "quanorix-" + Guid.NewGuid().ToString("N"));

        public FileWriterTests()
        {
            Directory.CreateDirectory(_directory);
            // Pins the culture so that dates and decimals in the expected lines do not depend on
            // the machine's settings.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }

        public void Dispose() => Directory.Delete(_directory, true);

        [Fact]
        public void MeasurementFileHoldsHeaderAndOneRowPerPoint()
        {
            var start = new DateTime(2026, 1, 2, 3, 4, 5);
            var result = new MeasurementResult { TimeStamp = start, MeasurementMode = MeasurementModeEnum.NORMAL, ReferenceEncoderResolution = 0.5 };
            // Each point is a timestamp followed by four values; its row starts with the point's
            // index and its seconds since the first point, so the second point gives "1,0.25,3,4,
            // 5, 6".
            result.Points.Add(Tuple.Create(start, 1.5, 2.5, 0.0, 0.0));
            result.Points.Add(Tuple.Create(start.AddSeconds(0.25), 3.0, 4.0, 5.0, 6.0));
            string file = Path.Combine(_directory, "measurement.csv");

            new MeasurementFileWriter(MeasurementFileWriter.MeasurementCSVVersion.VER_1_0).SaveToFile(result, file);

            string[] lines = File.ReadAllLines(file);
            // The header starts with a separator hint for spreadsheet tools, the writer's name and
            // the file version, then the timestamp's date as yyyy/MM/dd and its time.
            Assert.Equal(new[] { "sep=,", "File Writer, MeasurementFileWriter", "File Version, 0", "Date, 2026/01/02", "Time, 03:04:05" }, lines.Take(5));
            Assert.Contains("Target, Unknown", lines);
            Assert.Contains("Reference Resolution, 0.5 []", lines);
            Assert.Contains("Sampling, NORMAL", lines);
            // Whole numbers lose their decimals (3.0 becomes 3), and the last two columns have a
            // space after the comma.
            Assert.Equal(new[] { "0,0,1.5,2.5, 0, 0", "1,0.25,3,4, 5, 6" }, lines.Skip(lines.Length - 2));
        }

        [Fact]
        public void MergedXmlFilesSplitBackIntoTheirParts()
        {
            // Eleven parts: part10 follows part9, not part1.
            string[] parts = Enumerable.Range(0, 11).Select(i => "<?xml version=\"1.0\"?>\n<a>" + i + "</a>").ToArray();
            for (int i = 0; i < parts.Length; i++)
                File.WriteAllText(Path.Combine(_directory, "part" + i + ".xml"), parts[i]);
            string merged = Path.Combine(_directory, "merged.txt");

            // The merge joins the matching files' texts, each followed by a carriage return, into
            // one file and deletes the part files.
            XMLExtensions.MergeMultipleFiles(_directory, "part*.xml", merged);

            Assert.False(File.Exists(Path.Combine(_directory, "part0.xml")));
            Assert.Equal(string.Concat(parts.Select(part => part + "\r")), File.ReadAllText(merged));

            // The split writes one file per part, named "split" plus its position in the merged
            // text, so the content of part i ends up in split i.
            XMLExtensions.SplitXMLFiles(merged, "split");

            for (int i = 0; i < parts.Length; i++)
                Assert.Equal(new[] { "<?xml version=\"1.0\"?>", "<a>" + i + "</a>" }, File.ReadAllLines(Path.Combine(_directory, "split" + i + ".xml")));
        }

        /// <summary>Runs the save on this thread under the named culture, then restores the culture.</summary>
        static void InCulture(string name, Action save)
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
            try
            {
                save();
            }
            finally
            {
                // Restoring in finally stops a failing save from leaving de-DE on the thread for
                // the next test.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AMeasurementFileKeepsItsColumnsUnderACommaCulture()
        {
            var start = new DateTime(2026, 1, 2, 3, 4, 5);
            var result = new MeasurementResult { ReferenceEncoderResolution = 0.5 };
            result.Points.Add(Tuple.Create(start, 1.5, 2.5, 0.0, 0.0));
            result.Points.Add(Tuple.Create(start.AddSeconds(0.25), 3.25, 4.5, 5.75, 6.0));
            string file = Path.Combine(_directory, "measurement.csv");

            // Under de-DE, 3.25 would normally be written as 3,25 and break the columns; the
            // expected rows still use decimal points.
            InCulture("de-DE", () => new MeasurementFileWriter(MeasurementFileWriter.MeasurementCSVVersion.VER_1_0).SaveToFile(result, file));

            string[] lines = File.ReadAllLines(file);
            Assert.Contains("Reference Resolution, 0.5 []", lines);
            Assert.Equal(new[] { "0,0,1.5,2.5, 0, 0", "1,0.25,3.25,4.5, 5.75, 6" }, lines.Skip(lines.Length - 2));
        }

        /// <summary>
        /// A run on two tracks whose configurations have no target, saved on a comma-decimal machine: the target rows
        /// take their fallbacks and every number keeps its decimal point.
        /// </summary>
        [Fact]
        public void ATwoTrackLinearisationWithoutATargetIsSavedUnderACommaCulture()
        {
            SampleProduct.Activate();
            var linearisation = new AutomaticLinearisation();
            linearisation.Configuration.InitializeLists(2);
            linearisation.AllTracksResult.Add(new LinearisationResult());
            linearisation.AllTracksMeasurementClusters.Add(new ConcurrentDictionary<double, LinearizationCluster>());
            linearisation.AllTracksParameters.Add(new double[17]);
            // This first fit parameter shows up in the file as the row "Fit Parameter 0, 0.5, 0,
            // ".
            linearisation.Parameters[0] = 0.5;
            for (int track = 0; track < 2; track++)
            {
                // A new RAM configuration has no target, which is why the file prints Unknown for
                // the target and for each track's period.
                linearisation.AllTracksResult[track].SingleTrackConfiguration = new EncoderConfiguration(ConfigurationLocation.RAM);
                foreach (var position in new[] { 0.25, 1.5 })
                {
                    var cluster = new LinearizationCluster(position);
                    // Each point is 0.125 away from its position (0.125 against 0.25, 1.625
                    // against 1.5), and the file reports this as ±0.125 before linearisation.
                    cluster.AddPoint(new LinearisationMeasurementPoint(position == 0.25 ? 0.125 : 1.625, position));
                    linearisation.AllTracksMeasurementClusters[track].TryAdd(position, cluster);
                }
            }
            string file = Path.Combine(_directory, "linearisation.csv");

            InCulture("de-DE", () => new LinearisationFileWriter(LinearisationFileWriter.LinearisationCSVVerison.VER_1_0).SaveToFile(linearisation, file));

            string[] lines = File.ReadAllLines(file);
            Assert.Contains("Target, Unknown", lines);
            Assert.Contains("Target Period, Unknown [-],Unknown [-],", lines);
            // The reference resolution is read from the shared InterfaceBoard, so the expected
            // line is built from that same property.
            Assert.Contains($"Reference Resolution, {InterfaceBoard.Instance.ReferenceEncoderResolution} []", lines);
            Assert.Contains("Non-linearity before linearisation, ±0.125 [N/A], ,", lines);
            // The after-linearisation figure is taken from NonLinearityPost itself with three
            // decimals, not fixed in the test.
            Assert.Contains($"Non-linearity after linearisation, ±{linearisation.NonLinearityPost():F3} [N/A],,", lines);
            Assert.Contains("Fit Parameter 0, 0.5, 0, ", lines);
            // Each track's clusters give one row per position, measured value then position,
            // repeated for the second track, with empty trailing columns.
            Assert.Equal(new[] { "0, 0.125, 0.25, 0.125, 0.25, , ", "1, 1.625, 1.5, 1.625, 1.5, , " }, lines.Skip(lines.Length - 2));
        }
    }
}
