using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Assist;
using Quanorix.API.Communication;
using Quanorix.API.Definitions;
using Quanorix.API.Hardware;
using Quanorix.API.Linearisation;
using Quanorix.API.Results;
using Xunit;
using Status = Quanorix.API.Linearisation.LinearisationBase.LinearisationStatus;

namespace Quanorix.API.Tests
{
    /// <summary>
    /// The absolute and two-track linearisation runs on the Assist board stand-in: an SSI encoder on
    /// the 1000 um scale, and the pic module AP9601 whose chip 0 reads the lead track (16 periods a revolution)
    /// and chip 1 the spiral (1 period, its reading 0.1 period ahead). The board moves Speed lead periods a read.
    /// </summary>
    public class AbsoluteLinearisationTests : IDisposable
    {
        /// <summary>
        /// The spiral track's offset in periods, used by PicModule and by the zero-offset and
        /// eccentricity-phase assertions.
        /// </summary>
        const double SpiralOffset = 0.1;
        readonly InterfaceBoard assist = InterfaceBoard.Instance;
        /// <summary>
        /// Captured before any test changes it, so Dispose can put back the value that SSIEncoder
        /// and PicModule overwrite on the shared singleton.
        /// </summary>
        readonly double referenceResolution = InterfaceBoard.Instance.ReferenceEncoderResolution;

        public AbsoluteLinearisationTests()
        {
            // xUnit builds a new instance for each test, so every test begins with the sample
            // product active.
            SampleProduct.Activate();
        }

        public void Dispose()
        {
            // Restoring the resolution and unplugging leaves no board or scale setting behind for
            // the next test on the singleton.
            assist.ReferenceEncoderResolution = referenceResolution;
            InterfaceBoardTests.Unplug();
        }

        AssistBoard Plug(AssistBoard board)
        {
            assist.EncoderCommunicator = new HIDCommunication(board);
            assist.OpenUSB().Wait();
            return board;
        }

        /// <summary>The target set, each chip's RAM configuration at its first choice and 5 V, as the caller does.</summary>
        static void SetRAM()
        {
            var product = EncoderManager.Instance.ActiveProduct;
            EncoderManager.Instance.SetTarget(product.Targets[0]);
            foreach (var chip in product.Chips)
            {
                // The RAM configuration starts from the first-choice configuration, so the LUT the
                // tests read afterwards comes only from the run.
                chip.MemoryMap.ConfigurationRAM.Core.CopyFromWOTarget(chip.MemoryMap.ConfigurationFirstChoice.Core);
                chip.MemoryMap.ConfigurationRAM.Core.Voltage = EncoderManager.Instance.GetVoltageOption(5.0, 0);
            }
        }

        /// <summary>A run of the active product, set as the caller must: a track list per chip, each track's configuration.</summary>
        static T New<T>(T lin, LinearisationConfiguration.ModeEnum mode, int leadTrackRepetitions = 4) where T : LinearisationBase
        {
            lin.Configuration.Mode = mode;
            lin.Configuration.LeadTrackRepetitions = leadTrackRepetitions;
            // InitializeLists is given the chip count before the loop below indexes
            // AllTracksResult by each chip's ChipIndex.
            lin.Configuration.InitializeLists(EncoderManager.Instance.ActiveProduct.NumberOfChips);
            foreach (var chip in EncoderManager.Instance.ActiveProduct.Chips)
                lin.AllTracksResult[chip.ChipIndex].SingleTrackConfiguration = chip.MemoryMap.ConfigurationRAM;
            return lin;
        }

        /// <summary>An SSI encoder on the scale, identified and read; reference 1/100000 period (0.01 um).</summary>
        AssistBoard SSIEncoder(double speed)
        {
            var board = Plug(new AssistBoard(InterfaceBoardTests.Dump(1), 0x30, 0x0012, 0x0C) { Speed = speed, ReferenceCountsPerPeriod = 100000 });
            assist.EncoderStatus();
            assist.PrepareConfig();
            SetRAM();
            assist.ReferenceAvailable = true;
            // 1000 um per period over 100000 counts gives 0.01 um per reference count.
            assist.ReferenceEncoderResolution = 1000.0 / board.ReferenceCountsPerPeriod;
            return board;
        }

        /// <summary>The pic module with its two tracks; reference 64000 counts a revolution.</summary>
        AssistBoard PicModule(double speed)
        {
            var board = Plug(new AssistBoard(InterfaceBoardTests.Dump(2), 0x30, 0x0012, 0x01, 0x03) { PicCode = new byte[] { 4, 2, 3, 1 }, Speed = speed });
            // With Ratio 1/16 the spiral completes one period while the lead track completes 16.
            board.Tracks[1] = new AssistBoard.Track { Ratio = 1.0 / 16, Offset = SpiralOffset };
            assist.PicProductStatus();
            assist.PrepareConfig();
            SetRAM();
            assist.ReferenceAvailable = true;
            // The resolution is counts per revolution: 16 lead periods of ReferenceCountsPerPeriod
            // each.
            assist.ReferenceEncoderResolution = 16 * board.ReferenceCountsPerPeriod;
            return board;
        }

        /// <summary>Waits until the run ends or the condition holds; a run that does neither in time is cancelled and fails.</summary>
        static void Wait(LinearisationBase lin, Func<bool> until = null)
        {
            var watch = Stopwatch.StartNew();
            // A null condition counts as false, so Run waits only for DONE or CANCELED.
            while (lin.Status != Status.DONE && lin.Status != Status.CANCELED && !(until?.Invoke() ?? false))
            {
                if (watch.Elapsed.TotalSeconds > 30)
                {
                    // The run is cancelled before the failure so it cannot keep driving the shared
                    // board into the next test.
                    lin.Cancel();
                    Assert.Fail($"The run did not end; status {lin.Status}, progress {lin.Progress}");
                }
                Thread.Sleep(10);
            }
        }

        static void Run(LinearisationBase lin)
        {
            lin.Start();
            Wait(lin);
        }

        /// <summary>
        /// Maps a phase in periods to about ±0.5, so phases a whole period apart compare equal; for
        /// example 0.95 gives 0.95 − 1 = −0.05.
        /// </summary>
        static double Wrap(double phase) => phase - Math.Round(phase);

        /// <summary>ZeroEnc2 aligns the spiral to the lead track's periods: the spiral offset modulo 1/16 of its period.</summary>
        static void AssertZeroOffsets()
        {
            var pic = EncoderManager.Instance.ActivePicProduct;
            Assert.Equal(0, pic.GetPicProductParam("ZeroEnc1").Value);
            // SpiralOffset · 65536 is the spiral offset in counts, and 4096 = 65536/16 is one lead
            // period. ZeroEnc2 may differ from that offset by any whole number of lead periods,
            // but only by ±8 counts beyond. For example, 6553.6 + 2·4096 wraps to 0.
            Assert.InRange(Wrap((pic.GetPicProductParam("ZeroEnc2").Value - SpiralOffset * 65536) / 4096) * 4096, -8, 8);
        }

        /// <summary>FitFun's first harmonic is amplitude (length) and phase (periods) as injected, or their opposite.</summary>
        static void AssertFit(double[] parameters, double amplitude, double phase)
        {
            // The amplitude tolerance is 2% of the expected value, and the sign is ignored.
            Assert.Equal(amplitude, Math.Abs(parameters[1]), amplitude / 50);
            // A negative amplitude equals a positive one half a period later. For example,
            // amplitude −10 with phase 0.6 against an expected 0.1 gives 0.6 + 0.5 − 0.1 = 1.0,
            // which wraps to 0.
            Assert.Equal(0, Wrap(parameters[2] + (parameters[1] < 0 ? 0.5 : 0) - phase), 2);
        }

        /// <summary>The LUT cancels a harmonic error amplitude · sin(2π(x + phase)) (as a fraction of the period).</summary>
        static void AssertCancels(EncoderLUT lut, double amplitude, double phase)
        {
            // The 256 entries span one period, with entry i at i/256. Angles are in degrees, so
            // amplitude 0.01 gives a correction of about ±3.6° with a 0.1° tolerance.
            Assert.All(Enumerable.Range(0, 256), i => Assert.Equal(-360 * amplitude * Math.Sin(2 * Math.PI * (i / 256.0 + phase)), lut.Entries[i].Angle, 0.1));
        }

        [Fact]
        public void AnSSIEncodersAbsoluteLinearisationGivesTheLUTThatCancelsItsError()
        {
            var board = SSIEncoder(0.04);
            // An error of 0.01 period on the 1000 um scale is 10 um, the amplitude and prior
            // non-linearity that the asserts below expect.
            board.ErrorAmplitude = 0.01;
            board.ErrorPhase = 0.1;
            var lin = New(new AbsoluteAutomaticLinearisation(), LinearisationConfiguration.ModeEnum.AUTOMATIC);

            Run(lin);

            Assert.Equal(Status.DONE, lin.Status);
            Assert.Equal(ResultStatus.Success, lin.Result.Status);
            AssertFit(lin.Parameters, 10, 0.1);
            Assert.Equal(10, lin.NonLinearityPrior(), 1);
            Assert.True(lin.NonLinearityPost() < 0.05, $"{lin.NonLinearityPost()}");
            AssertCancels(EncoderManager.Instance.ActiveProduct.Chips[0].MemoryMap.ConfigurationRAM.LUT, 0.01, 0.1);
        }

        [Fact]
        public void APicModulesAbsoluteLinearisationFindsTheZeroOffsetAndTheEccentricity()
        {
            var board = PicModule(0.04);
            board.ErrorAmplitude = 0.02;
            // The error repeats every 16 lead periods, once per revolution, which is the
            // eccentricity the pic parameters must report.
            board.ErrorCycle = 16;
            board.ErrorPhase = 0.3;
            // With 16 lead-track repetitions the run covers the error's full cycle.
            var lin = New(new AbsoluteAutomaticLinearisation(), LinearisationConfiguration.ModeEnum.AUTOMATIC, 16);

            Run(lin);

            Assert.Equal(Status.DONE, lin.Status);
            AssertZeroOffsets();
            var pic = EncoderManager.Instance.ActivePicProduct;
            Assert.Equal(0, pic.GetPicProductParam("TargetType").Value);
            // The eccentricity in spiral counts (0.02 / 16 revolution) times 2^5 * 4, its phase relative to the spiral.
            Assert.Equal(0.02 * 4096 * 128, pic.GetPicProductParam("AmpEcc").Value, 0.02 * 4096 * 128 / 50);
            // The expected phase is taken relative to the spiral, so the spiral offset is
            // subtracted from the injected 0.3.
            Assert.Equal(0, Wrap((pic.GetPicProductParam("PhaseEcc").Value / 65536.0) - (0.3 - SpiralOffset)), 2);
        }

        [Fact]
        public void AnAutoCalibrationCalibratesTheTwoTracksAgainstEachOther()
        {
            var board = PicModule(0.01);
            // Without a reference, the two tracks can only be calibrated against each other.
            assist.ReferenceAvailable = false;
            board.ErrorAmplitude = 0.01;
            board.ErrorPhase = 0.2;
            board.Tracks[1].ErrorAmplitude = 0.002;
            board.Tracks[1].ErrorPhase = 0.35;
            var lin = New(new AutoCalibration(), LinearisationConfiguration.ModeEnum.AUTOCALIB, 16);

            Run(lin);

            Assert.Equal(Status.DONE, lin.Status);
            Assert.Equal(ResultStatus.Success, lin.Result.Status);
            // A spiral period is one revolution, so 0.002 period is 0.72°.
            AssertFit(lin.AllTracksParameters[1], 0.002 * 360, 0.35);
            // A lead period is 360°/16 = 22.5°, so 0.01 period is 0.225°, the same value the
            // non-linearity check below expects.
            AssertFit(lin.AllTracksParameters[0], 0.01 * 22.5, 0.2);
            AssertCancels(EncoderManager.Instance.ActiveProduct.Chips[1].MemoryMap.ConfigurationRAM.LUT, 0.002, 0.35);
            AssertCancels(EncoderManager.Instance.ActiveProduct.Chips[0].MemoryMap.ConfigurationRAM.LUT, 0.01, 0.2);
            Assert.Equal(0.225, lin.NonLinearityPrior(0), 0.01);
            Assert.True(lin.NonLinearityPost(0) < 0.01, $"{lin.NonLinearityPost(0)}");
            AssertZeroOffsets();
            var pic = EncoderManager.Instance.ActivePicProduct;
            // The spiral's first harmonic (0.72°) as 65536 * 2^5/16 / 90 per degree; its phase a quarter period on (orientation 3).
            Assert.Equal(0.72 * 65536 * 2 / 90, pic.GetPicProductParam("AmpEcc").Value, 0.72 * 65536 * 2 / 90 / 50);
            Assert.Equal(0, Wrap(pic.GetPicProductParam("PhaseEcc").Value / 65536.0 - 0.35 - 0.25), 2);
        }

        [Fact]
        public void APicModulesLinearisationVerificationEndsWithTheNonLinearity()
        {
            var board = PicModule(0.04);
            board.ErrorAmplitude = 0.01;
            board.ErrorPhase = 0.1;
            var lin = New(new PicModuleLinearisationVerif(), LinearisationConfiguration.ModeEnum.IN_RANGE);

            Run(lin);

            Assert.Equal(Status.DONE, lin.Status);
            Assert.Equal(ResultStatus.Success, lin.Result.Status);
            // Progress must reach at least 1, which shows the verification ran to its end rather
            // than stopping early.
            Assert.True(lin.Progress >= 1);
            Assert.Equal(0.01 * 22.5, lin.NonLinearityPrior(), 0.01);
            Assert.Equal(lin.NonLinearityPrior(), lin.NonLinearityPost());
        }

        /// <summary>A track that starts near the top of its period and moves forward across its wrap is found moving forward.</summary>
        [Theory]
        [InlineData("absolute")]
        [InlineData("autocalibration")]
        public void ATrackStartingNearTheTopOfItsPeriodIsFoundMovingForward(string job)
        {
            var board = job == "absolute" ? SSIEncoder(0.04) : PicModule(0.01);
            if (job == "absolute")
                board.Tracks[0] = new AssistBoard.Track { Offset = 0.8 };
            else
            {
                assist.ReferenceAvailable = false;
                // The spiral starts 0.01 period before its wrap, so the first readings cross it at
                // once.
                board.Tracks[1].Offset = 0.99;
            }
            LinearisationBase lin = job == "absolute" ? New(new AbsoluteAutomaticLinearisation(), LinearisationConfiguration.ModeEnum.AUTOMATIC)
                : (LinearisationBase)New(new AutoCalibration(), LinearisationConfiguration.ModeEnum.AUTOCALIB, 16);

            Run(lin);

            Assert.Equal(Status.DONE, lin.Status);
            // Every track direction the run recorded must be POSITIVE.
            Assert.All(lin.Configuration.TrackDirection, d => Assert.Equal(LinearisationConfiguration.LinearisationDirectionEnum.POSITIVE, d));
        }

        /// <summary>A second run on the same instance starts afresh and measures what the first one measured.</summary>
        [Theory]
        [InlineData("absolute")]
        [InlineData("autocalibration")]
        [InlineData("verification")]
        public void ASecondRunOnTheSameInstanceMeasuresAsTheFirst(string job)
        {
            // Each job uses the same speed as its other tests: 0.01 for auto-calibration and 0.04
            // otherwise.
            var board = job == "absolute" ? SSIEncoder(0.04) : PicModule(job == "autocalibration" ? 0.01 : 0.04);
            board.ErrorAmplitude = 0.01;
            board.ErrorPhase = 0.1;
            assist.ReferenceAvailable = job != "autocalibration";
            LinearisationBase lin = job == "absolute" ? New(new AbsoluteAutomaticLinearisation(), LinearisationConfiguration.ModeEnum.AUTOMATIC)
                : job == "autocalibration" ? New(new AutoCalibration(), LinearisationConfiguration.ModeEnum.AUTOCALIB, 16)
                : (LinearisationBase)New(new PicModuleLinearisationVerif(), LinearisationConfiguration.ModeEnum.IN_RANGE);
            Run(lin);
            // The first run's prior non-linearity on chip 0 is the reference that the second run
            // must match within 2%.
            var first = lin.NonLinearityPrior(0);

            Run(lin);

            Assert.Equal(Status.DONE, lin.Status);
            Assert.Equal(ResultStatus.Success, lin.Result.Status);
            Assert.Equal(first, lin.NonLinearityPrior(0), first / 50);
        }

        /// <summary>A run the caller cancels, whose direction reverses, or that moves too fast ends CANCELED with the encoder off.</summary>
        [Theory]
        [InlineData("absolute", 0.04, "cancel", "Linearisation Aborted.")]
        [InlineData("absolute", 0.04, "reverse", "Direction of linearisation inconsistent")]
        [InlineData("absolute", -0.5, "", "Movement too fast")]
        [InlineData("autocalibration", 0.01, "cancel", "Linearisation Aborted.")]
        [InlineData("autocalibration", 0.4, "", "Movement too fast")]
        [InlineData("verification", 0.04, "cancel", "Linearisation Aborted.")]
        [InlineData("verification", 0.04, "reverse", "Direction of linearisation inconsistent")]
        [InlineData("verification", 0.2, "", "Movement too fast")]
        public void ARunCancelledReversedOrTooFastEndsCanceled(string job, double speed, string action, string message)
        {
            var board = job == "absolute" ? SSIEncoder(speed) : PicModule(speed);
            LinearisationBase lin = job == "absolute" ? New(new AbsoluteAutomaticLinearisation(), LinearisationConfiguration.ModeEnum.AUTOMATIC)
                : job == "autocalibration" ? New(new AutoCalibration(), LinearisationConfiguration.ModeEnum.AUTOCALIB, 16)
                : (LinearisationBase)New(new PicModuleLinearisationVerif(), LinearisationConfiguration.ModeEnum.IN_RANGE);

            lin.Start();
            // With an action the wait stops as soon as the run is ONGOING, so the action below
            // hits a running job. Without one, the wait lasts until the too-fast run ends.
            Wait(lin, () => action != "" && lin.Status == Status.ONGOING);
            // A run with no action must already have ended CANCELED by itself.
            Assert.Equal(action != "" ? Status.ONGOING : Status.CANCELED, lin.Status);
            if (action == "cancel")
                lin.Cancel();
            else if (action == "reverse")
                board.Speed = -speed;
            Wait(lin);

            Assert.Equal(Status.CANCELED, lin.Status);
            Assert.StartsWith(message, lin.Result.Message);
            // A cancel by the caller is not required to set a Failed result; the reversed and
            // too-fast runs must.
            Assert.True(action == "cancel" || lin.Result.Status == ResultStatus.Failed);
            // The board must be left powered off however the run ended.
            Assert.Equal(InterfaceBoard.ModeEnum.POWER_OFF, assist.Mode);
        }
    }
}
