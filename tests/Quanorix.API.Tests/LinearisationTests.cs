using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assist;
using Quanorix.API.Definitions;
using Quanorix.API.FileWriter;
using Quanorix.API.Hardware;
using Quanorix.API.Linearisation;
using Quanorix.API.Product;
using Quanorix.API.Results;
using Xunit;
using Mode = Quanorix.API.Linearisation.LinearisationConfiguration.ModeEnum;
using Status = Quanorix.API.Linearisation.LinearisationBase.LinearisationStatus;

namespace Quanorix.API.Tests
{
    /// <summary>
    /// The automatic linearisation runs on the Assist board stand-in carrying the sample chip at resolution option 10
    /// (1024 counts a 1000 um period), its reading y ahead of the reference by A sin(2 pi (y + Phase)) periods.
    /// </summary>
    public class LinearisationTests : IDisposable
    {
        const double Period = 1000, Count = Period / 1024, A = 0.02, Phase = 0.1, Speed = 0.03;

        readonly InterfaceBoard assist = InterfaceBoard.Instance;
        AssistBoard board;

        public LinearisationTests()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            SampleProduct.Activate();
        }

        public void Dispose() => InterfaceBoardTests.Unplug();

        /// <summary>Plugs in the board, sets the chip's RAM configuration, target and reference as a caller would, and builds the run.</summary>
        AutomaticLinearisation Linearisation(Mode mode)
        {
            board = InterfaceBoardTests.Plug(InterfaceBoardTests.Board());
            board.ErrorAmplitude = A;
            board.ErrorPhase = Phase;
            board.Speed = Speed;
            var memory = InterfaceBoardTests.Prepare();
            memory.ConfigurationRAM.Core.Resolution = EncoderManager.Instance.GetResolutionOption(0x0A, 0);
            EncoderManager.Instance.SetTarget(EncoderManager.Instance.ActiveProduct.Targets[0]);
            board.CountsPerPeriod = memory.ConfigurationRAM.Core.IndexCount;
            assist.ReferenceAvailable = true;
            assist.ReferenceEncoderResolution = Period / board.ReferenceCountsPerPeriod;
            var linearisation = new AutomaticLinearisation();
            linearisation.Configuration.Mode = mode;
            linearisation.Result.SingleTrackConfiguration = memory.ConfigurationRAM;
            return linearisation;
        }

        /// <summary>
        /// Waits until the run has ended (DONE or CANCELED and the measurement mode back at NORMAL) or is in the given
        /// state; a run not there within 20 s is cancelled and fails the test.
        /// </summary>
        static void Await(LinearisationBase linearisation, Status? state = null)
        {
            var watch = Stopwatch.StartNew();
            while (state == null ? !(linearisation.Status == Status.DONE || linearisation.Status == Status.CANCELED)
                || InterfaceBoard.Instance.MeasurementMode != MeasurementModeEnum.NORMAL : linearisation.Status != state)
            {
                if (watch.Elapsed.TotalSeconds > 20)
                {
                    Task.Run(() => linearisation.Cancel()).Wait(10000);
                    throw new TimeoutException($"The run is still {linearisation.Status}.");
                }
                Thread.Sleep(10);
            }
        }

        /// <summary>The run's LUT is the one a new linearisation starts from: nothing was computed.</summary>
        static void AssertNoLut(LinearisationBase linearisation) =>
            Assert.All(linearisation.Result.SingleTrackConfiguration.LUT.Entries, entry => Assert.Equal(4095, entry.HexValue));

        [Theory]
        [InlineData(Mode.CONTINUOUS, 1, 1.5)]
        [InlineData(Mode.CONTINUOUS, -1, 0.5)]
        [InlineData(Mode.TRIGGERED, 1, -1)]
        [InlineData(Mode.TRIGGERED, -1, -1)]
        public void AnAutomaticLinearisationGivesALutCancellingTheError(Mode mode, int direction, double indexOffsetCounts)
        {
            var linearisation = Linearisation(mode);
            board.Speed = direction * Speed;

            linearisation.Start();
            Await(linearisation);

            Assert.Equal(Status.DONE, linearisation.Status);
            Assert.Equal(ResultStatus.Success, linearisation.Result.Status);
            // The fitted first harmonic p1 sin(2 pi (x + p2)) is the injected error, in um.
            double[] p = linearisation.Parameters;
            Assert.Equal(A * Period * Math.Sin(2 * Math.PI * Phase), p[1] * Math.Sin(2 * Math.PI * p[2]), 0.25);
            Assert.Equal(A * Period * Math.Cos(2 * Math.PI * Phase), p[1] * Math.Cos(2 * Math.PI * p[2]), 0.25);
            Assert.Equal(A * Period, linearisation.NonLinearityPrior(), Count);
            Assert.InRange(linearisation.NonLinearityPost(), 0, Count);
            // Each entry takes the error off its phase (less the index offset the chip version asks for), within half a count.
            EncoderLUT lut = EncoderManager.Instance.DefaultActiveChip.MemoryMap.ConfigurationRAM.LUT;
            for (int i = 0; i < 256; i++)
                Assert.Equal(-360 * A * Math.Sin(2 * Math.PI * (i / 256.0 - indexOffsetCounts / 1024 + Phase)), lut.Entries[i].Angle, 180.0 / 1024);
        }

        /// <summary>
        /// On a code wheel (one track, 16 periods a turn) whose reference counter counts backwards from a count far from
        /// zero, a run and then a second one the other way on the same instance each take the reference as inverted and
        /// measure the error.
        /// </summary>
        [Theory]
        [InlineData(Mode.CONTINUOUS)]
        [InlineData(Mode.TRIGGERED)]
        public void RunsOnACodewheelWithABackwardReferenceMeasureTheErrorRunAfterRun(Mode mode)
        {
            var linearisation = Linearisation(mode);
            Target wheel = Target.FromDatabase("CODEWHEEL_16_1");
            wheel.Tracks.RemoveAt(1);
            EncoderManager.Instance.SetTarget(wheel);
            board.ReferenceCountsPerPeriod = -4000;
            board.ReferenceStart = 100000;
            assist.ReferenceEncoderResolution = 16 * 4000;

            foreach (int direction in new[] { 1, -1 })
            {
                board.Speed = direction * Speed;
                linearisation.Start();
                Await(linearisation);

                Assert.Equal(Status.DONE, linearisation.Status);
                Assert.True(linearisation.Configuration.SingleTrackInvert);
                Assert.Equal(A * 22.5, linearisation.NonLinearityPrior(), 22.5 / 1024);
            }
        }

        [Fact]
        public void AFinishedLinearisationIsSavedAsCsv()
        {
            var linearisation = Linearisation(Mode.CONTINUOUS);
            linearisation.Start();
            Await(linearisation);
            string file = Path.Combine(SampleProduct.NewDirectory(), "linearisation.csv");

            new LinearisationFileWriter(LinearisationFileWriter.LinearisationCSVVerison.VER_1_0).SaveToFile(linearisation, file);

            string[] lines = File.ReadAllLines(file);
            var lut = linearisation.Result.SingleTrackConfiguration.LUT.Entries;
            Assert.Equal(Enumerable.Range(0, 256).Select(i => $"LUT Value {i}, {lut[i].DecValue}, , "), lines.Where(l => l.StartsWith("LUT Value")));
            Assert.Contains($"Non-linearity before linearisation, ±{linearisation.NonLinearityPrior():F3} [um], ,", lines);
            Assert.Contains($"Non-linearity after linearisation, ±{linearisation.NonLinearityPost():F3} [um],,", lines);
        }

        [Theory]
        [InlineData(Mode.CONTINUOUS)]
        [InlineData(Mode.TRIGGERED)]
        public void ACancelledRunEndsCanceledWithoutALut(Mode mode)
        {
            var linearisation = Linearisation(mode);
            linearisation.Start();
            Await(linearisation, Status.ONGOING);

            linearisation.Cancel();
            Await(linearisation);

            Assert.Equal(Status.CANCELED, linearisation.Status);
            Assert.Equal("Linearisation Aborted.", linearisation.Result.Message);
            AssertNoLut(linearisation);
        }

        /// <summary>
        /// The motion turns back once the run is ONGOING, or is too fast from the start: backward at half a period a read
        /// (too few reference steps to tell the direction), or, triggered, with the board taking every fourth edge.
        /// </summary>
        [Theory]
        [InlineData(Mode.CONTINUOUS, Speed, 1, true, "Direction of linearisation inconsistent.")]
        [InlineData(Mode.TRIGGERED, Speed, 1, true, "Direction of linearisation inconsistent.")]
        [InlineData(Mode.CONTINUOUS, -0.5, 1, false, "Movement too fast")]
        [InlineData(Mode.TRIGGERED, 4 * Speed, 4, false, "Speed too high")]
        public void AMovementTheRunCannotFollowFailsIt(Mode mode, double speed, int edgesPerCapturedEdge, bool turnBack, string message)
        {
            var linearisation = Linearisation(mode);
            board.Speed = speed;
            board.CountsPerPeriod /= edgesPerCapturedEdge;
            linearisation.Start();
            if (turnBack)
            {
                Await(linearisation, Status.ONGOING);
                board.Speed = -speed;
            }

            Await(linearisation);

            Assert.Equal(Status.CANCELED, linearisation.Status);
            Assert.Equal(ResultStatus.Failed, linearisation.Result.Status);
            Assert.StartsWith(message, linearisation.Result.Message);
            AssertNoLut(linearisation);
        }

        /// <summary>The encoder stops after two of the five periods a triggered capture asks for: the run fails.</summary>
        [Fact]
        public void ATriggeredRunWhoseEncoderStopsEarlyFailsWithoutALut()
        {
            var linearisation = Linearisation(Mode.TRIGGERED);
            board.EdgesBeforeStop = 2 * board.CountsPerPeriod;
            linearisation.Start();
            Await(linearisation);

            Assert.Equal(Status.CANCELED, linearisation.Status);
            Assert.Equal(ResultStatus.Failed, linearisation.Result.Status);
            AssertNoLut(linearisation);
        }
    }
}
