using Quanorix.API.Definitions;
using Quanorix.API.FileWriter;
using Quanorix.API.Results;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace Quanorix.API.Tests
{
    public class FileWriterTests : IDisposable
    {
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "quanorix-" + Guid.NewGuid().ToString("N"));

        public FileWriterTests()
        {
            Directory.CreateDirectory(_directory);
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }

        public void Dispose() => Directory.Delete(_directory, true);

        [Fact]
        public void MeasurementFileHoldsHeaderAndOneRowPerPoint()
        {
            var start = new DateTime(2026, 1, 2, 3, 4, 5);
            var result = new MeasurementResult { TimeStamp = start, MeasurementMode = MeasurementModeEnum.NORMAL, ReferenceEncoderResolution = 0.5 };
            result.Points.Add(Tuple.Create(start, 1.5, 2.5, 0.0, 0.0));
            result.Points.Add(Tuple.Create(start.AddSeconds(0.25), 3.0, 4.0, 5.0, 6.0));
            string file = Path.Combine(_directory, "measurement.csv");

            new MeasurementFileWriter(MeasurementFileWriter.MeasurementCSVVersion.VER_1_0).SaveToFile(result, file);

            string[] lines = File.ReadAllLines(file);
            Assert.Equal(new[] { "sep=,", "File Writer, MeasurementFileWriter", "File Version, 0", "Date, 2026/01/02", "Time, 03:04:05" }, lines.Take(5));
            Assert.Contains("Target, Unknown", lines);
            Assert.Contains("Reference Resolution, 0.5 []", lines);
            Assert.Contains("Sampling, NORMAL", lines);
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

            XMLExtensions.MergeMultipleFiles(_directory, "part*.xml", merged);

            Assert.False(File.Exists(Path.Combine(_directory, "part0.xml")));
            Assert.Equal(string.Concat(parts.Select(part => part + "\r")), File.ReadAllText(merged));

            XMLExtensions.SplitXMLFiles(merged, "split");

            for (int i = 0; i < parts.Length; i++)
                Assert.Equal(new[] { "<?xml version=\"1.0\"?>", "<a>" + i + "</a>" }, File.ReadAllLines(Path.Combine(_directory, "split" + i + ".xml")));
        }
    }
}
