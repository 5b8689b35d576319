/*
 * Drives the InterfaceBoard singleton against AssistBoard objects built from OTP dump text. Plug
 * installs a HIDCommunication over the board and opens USB. Prepare must follow, since it
 * identifies the chip and fills the RAM configuration that StartRAM, WriteOTPConfig and the
 * measurements use. PIC boards go through PicProductStatus instead. Because InterfaceBoard and
 * EncoderManager are shared singletons, the order of calls within a test matters, and the
 * constructor and Unplug put both back into a known state around each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Assist;
using Quanorix.API.Communication;
using Quanorix.API.Definitions;
using Quanorix.API.Exceptions;
using Quanorix.API.Hardware;
using Quanorix.API.PicProduct;
using Quanorix.API.Product;
using Quanorix.API.Results;
using Xunit;

namespace Quanorix.API.Tests
{
    /// <summary>
    /// Connecting, identifying, configuring, programming and measuring through InterfaceBoard.Instance on the
    /// Assist board stand-in. Each test plugs in a board carrying the sample product's chip(s); Dispose powers off,
    /// closes and re-activates the sample.
    /// </summary>
    public class InterfaceBoardTests : IDisposable
    {
        /// <summary>The sample chip's OTP as dump lines, with ABI position 0x21E = 0x01 (V4 interface technology, which DAQ needs).</summary>
        internal static readonly string Otp = string.Join("\n", File.ReadLines(SampleProduct.MemoryFile).Skip(2)
            .Select(line => line.Split('\t')).Select(t => t[1] + "\t" + (t[1] == "0x021E" ? "0x01" : t[3])));

        /// <summary>
        /// Builds one section per encoder, each with an "Encoder n" line and an "Address\tValue"
        /// line followed by the given OTP lines or the sample's; Dump(2) gives two identical
        /// memories.
        /// </summary>
        internal static string Dump(int encoders, string otp = null) =>
            string.Concat(Enumerable.Range(1, encoders).Select(i => $"Encoder {i}\nAddress\tValue\n{otp ?? Otp}\n"));

        /// <summary>
        /// Every board here passes 0x30, 0x0012, 0x01; a last value of 0x03 matches no product, and
        /// an extra 0x02 yields the twin code.
        /// </summary>
        internal static AssistBoard Board(string otp = null) => new AssistBoard(Dump(1, otp), 0x30, 0x0012, 0x01);

        /// <summary>
        /// The PIC code bytes let the board answer PicProductStatus, which makes the sample
        /// product's chip reachable through a module.
        /// </summary>
        static AssistBoard PicBoard() => new AssistBoard(Dump(1), 0x30, 0x0012, 0x01) { PicCode = new byte[] { 4, 1, 3, 1 } };

        /// <summary>
        /// This is the shared singleton, so settings left by one test carry over to the next unless
        /// Unplug resets them.
        /// </summary>
        readonly InterfaceBoard assist = InterfaceBoard.Instance;

        public InterfaceBoardTests()
        {
            SampleProduct.Activate();
        }

        public void Dispose() => Unplug();

        /// <summary>Powers the encoder off, leaves the board's settings as a fresh one has them, closes it and re-activates the sample.</summary>
        internal static void Unplug()
        {
            var assist = InterfaceBoard.Instance;
            assist.ResetSensor();
            assist.SetVDDValue(5);
            assist.MeasurementMode = MeasurementModeEnum.NORMAL;
            assist.ReferenceAvailable = false;
            assist.CloseUSB();
            // Activate returns the sample product; its name is restored because identifying a PIC
            // or twin encoder renames the shared product.
            SampleProduct.Activate().Name = SampleProduct.Name;
        }

        internal static AssistBoard Plug(AssistBoard board)
        {
            // Swapping the communicator is what connects the board; OpenUSB runs as a task, and
            // Wait blocks until the connection is open.
            InterfaceBoard.Instance.EncoderCommunicator = new HIDCommunication(board);
            InterfaceBoard.Instance.OpenUSB().Wait();
            return board;
        }

        /// <summary>Identifies and reads the chip, then sets its RAM configuration to its first choice at 5 V.</summary>
        internal static Product.MemoryMapping Prepare()
        {
            // EncoderStatus sets the active product, so it has to run before DefaultActiveChip is
            // read below.
            InterfaceBoard.Instance.EncoderStatus();
            InterfaceBoard.Instance.PrepareConfig();
            var memory = EncoderManager.Instance.DefaultActiveChip.MemoryMap;
            // Copies the first-choice core settings while RAM keeps its own target, then picks the
            // 5 V option by value from the manager.
            memory.ConfigurationRAM.Core.CopyFromWOTarget(memory.ConfigurationFirstChoice.Core);
            memory.ConfigurationRAM.Core.Voltage = EncoderManager.Instance.GetVoltageOption(5.0, 0);
            return memory;
        }

        [Fact]
        public void ConnectsToTheBoardAndChecksIt()
        {
            Plug(Board());
            Assert.True(assist.IsConnected);

            FirmwareResult firmware = assist.ReadFirmware();
            Assert.Equal("v_5.4.5", firmware.Firmware);
            // The last argument rounds both values to one decimal place before comparing them.
            Assert.Equal(8.2, firmware.BoosterVoltage, 1);
            // CheckFirmware's result is passed into CheckBoosterVoltage, so Success here needs
            // both checks to pass; they set FwOk and HwOk.
            Assert.Equal(ResultStatus.Success, assist.CheckBoosterVoltage(assist.CheckFirmware(firmware)).Status);
            Assert.True(assist.FwOk);
            Assert.True(assist.HwOk);
            Assert.True(assist.checkAssistFirmwareRequirements(EncoderManager.Instance.ActiveProduct, firmware));
            Assert.Equal(0x800, assist.GetVersion().Value);

            assist.CloseUSB();
            Assert.False(assist.IsConnected);
        }

        [Fact]
        public void ABoardForwardsEachConnectionChangeOnce()
        {
            // A new board that was never opened still raises IsConnected exactly once when it is
            // closed.
            var board = new InterfaceBoard();
            int changes = 0;
            board.PropertyChanged += (sender, e) => changes += e.PropertyName == nameof(InterfaceBoard.IsConnected) ? 1 : 0;

            board.CloseUSB();

            Assert.Equal(1, changes);
        }

        [Fact]
        public void AFirmwareOlderThanRequiredFailsAndTheBoosterCheckKeepsTheFailure()
        {
            // v_5.3.4 is below what the sample product needs, so FwOk goes false while the
            // hardware flag stays true and the chained status stays Failed.
            Plug(new AssistBoard(Dump(1), 0x30, 0x0012, 0x01) { Firmware = "v_5.3.4" });

            FirmwareResult firmware = assist.CheckBoosterVoltage(assist.CheckFirmware(assist.ReadFirmware()));

            Assert.Equal(ResultStatus.Failed, firmware.Status);
            Assert.False(assist.FwOk);
            Assert.True(assist.HwOk);
        }

        [Fact]
        public void ABoosterVoltageOutOfRangeFails()
        {
            // A booster voltage of 9.5 fails where 8.2 passes; only HwOk drops.
            Plug(new AssistBoard(Dump(1), 0x30, 0x0012, 0x01) { BoosterVoltage = 9.5 });

            FirmwareResult firmware = assist.CheckBoosterVoltage(assist.CheckFirmware(assist.ReadFirmware()));

            Assert.Equal(ResultStatus.Failed, firmware.Status);
            Assert.True(assist.FwOk);
            Assert.False(assist.HwOk);
        }

        [Fact]
        public void IdentifiesTheConnectedEncoder()
        {
            Plug(Board());

            EncoderStatusResult status = assist.EncoderStatus();

            Assert.Equal(SampleProduct.Code, status.Code);
            Assert.Equal(SampleProduct.Name, EncoderManager.Instance.ActiveProduct.Name);
            Assert.Equal(5.0, status.SupplyVoltage, 2);
            Assert.Equal(12, status.SupplyCurrent, 1);
            // After identification the encoder is left running in CT mode.
            Assert.Equal(InterfaceBoard.ModeEnum.CT_MODE, assist.Mode);
            Assert.False(assist.IsTwinChip);
        }

        [Fact]
        public void IdentifiesATwinChipEncoder()
        {
            Plug(new AssistBoard(Dump(2), 0x30, 0x0012, 0x01, 0x02));

            Assert.Equal(SampleProduct.TwinCode, assist.EncoderStatus().Code);
            Assert.True(assist.IsTwinChip);
            // The twin code selects a different product from the single-chip one, with its own
            // name.
            Assert.Equal("PO_0004-000000", EncoderManager.Instance.ActiveProduct.Name);
        }

        [Fact]
        public void IdentifiesAPicModuleAndItsEncoders()
        {
            Plug(PicBoard());

            PicProductFWResult status = assist.PicProductStatus();

            Assert.Equal(ResultStatus.Success, status.Status);
            Assert.Equal(SampleProduct.PicCode, status.Code);
            Assert.True(assist.IsPicModule);
            Assert.Equal("AP9600-000000", EncoderManager.Instance.ActivePicProduct.Name);
        }

        [Theory]
        [InlineData(0xFB, typeof(AssistEncoderSupplyException))]
        [InlineData(0xFE, typeof(AssistCommunicationException))]
        public void ABoardErrorAtIdentificationThrows(byte error, Type exception)
        {
            // The init error byte decides the exception: 0xFB raises a supply exception and 0xFE a
            // communication exception.
            Plug(new AssistBoard(Dump(1), 0x30, 0x0012, 0x01) { InitError = error });

            Assert.Throws(exception, () => assist.EncoderStatus());
        }

        [Fact]
        public void AnEncoderMatchingNoProductIsNotSupported()
        {
            Plug(new AssistBoard(Dump(1), 0x30, 0x0012, 0x03));

            Assert.Throws<EncoderTypeNotSupportedException>(() => assist.EncoderStatus());
            Assert.Null(EncoderManager.Instance.ActiveProduct);
        }

        [Fact]
        public void ReadsTheEncoderConfiguration()
        {
            // Four OTP bytes are changed from 0xFF: 0x3DE to 0x12, 0x3CB to 0x00, 0x222 to 0x2A
            // and 0x3FE to 0x07; the assertions below read these back as SN1, the lock and the
            // wafer fields.
            string otp = Otp.Replace("0x03DE\t0xFF", "0x03DE\t0x12").Replace("0x03CB\t0xFF", "0x03CB\t0x00")
                .Replace("0x0222\t0xFF", "0x0222\t0x2A").Replace("0x03FE\t0xFF", "0x03FE\t0x07");
            Plug(Board(otp));

            var memory = Prepare();

            Assert.Equal(0x05, memory.ConfigurationFirstChoice.Core.Resolution.Code);
            Assert.False(memory.ConfigurationOTP.SN.CanWriteSN1);
            Assert.True(memory.ConfigurationOTP.SN.CanWriteSN2);
            // SN1 reads 0x12FF, with the 0x12 written at 0x3DE as its high byte and 0xFF as its
            // low byte, which is also why SN1 can no longer be written.
            Assert.Equal(0x12FF, assist.ReadOTPSerialNumber().SN1);
            Assert.Equal(Tuple.Create((byte)0x00, (byte)0xFF), assist.ReadOTPLock());
            var id = assist.ReadConnectedDeviceID();
            Assert.Equal(0x2A, id.WaferNo);
            Assert.Equal(0x07, id.WaferX);

            string file = Path.Combine(SampleProduct.NewDirectory(), "dump.txt");
            assist.OTPMemoryDump(file);
            // Both sides are sorted and empty lines are dropped, so only the set of address and
            // value lines counts, not their order.
            Assert.Equal(Dump(1, otp).Split('\n').Where(l => l != "").OrderBy(l => l), File.ReadAllLines(file).OrderBy(l => l));
        }

        [Theory]
        [InlineData(MeasurementModeEnum.NORMAL, InterfaceBoard.ModeEnum.AP_MODE)]
        [InlineData(MeasurementModeEnum.DAQ, InterfaceBoard.ModeEnum.DAQ_ON)]
        [InlineData(MeasurementModeEnum.TRIGGERED, InterfaceBoard.ModeEnum.AP_MODE)]
        public void RunsTheEncoderFromARamConfigurationAndStopsIt(MeasurementModeEnum measurement, InterfaceBoard.ModeEnum mode)
        {
            Plug(Board());
            var memory = Prepare();
            // Entry 255 is set through its angle, and after StartRAM the board's LUT address 0x1FF
            // has to return that entry's hex value.
            memory.ConfigurationRAM.LUT.Entries[255].Angle = 10;
            assist.ReferenceAvailable = true;
            assist.MeasurementMode = measurement;

            assist.StartRAM();

            // With a reference present, NORMAL and TRIGGERED both start AP mode, while DAQ turns
            // on DAQ mode.
            Assert.Equal(mode, assist.Mode);
            Assert.Equal(0x05, assist.ReadParameter(0x14).Value);
            Assert.Equal(memory.ConfigurationRAM.LUT.Entries[255].HexValue, assist.ReadLUT(0x1FF).Value);
            assist.StopEncoder();
            Assert.Equal(InterfaceBoard.ModeEnum.POWER_OFF, assist.Mode);
        }

        [Fact]
        public void BurnsAConfigurationIntoOTP()
        {
            Plug(Board());
            var memory = Prepare();
            var otp = memory.ConfigurationOTP;
            // The OTP image gets the RAM core settings and the default LUT, and the RAM LUT takes
            // the same option, before the serial number is added.
            otp.Core.CopyFromWOTarget(memory.ConfigurationRAM.Core);
            otp.LUT.CopyFrom(EncoderManager.Instance.GetDefaultLUT());
            memory.ConfigurationRAM.LUT.LUTOption = otp.LUT.LUTOption;
            otp.SN.SN1 = 0x1234;

            assist.WriteOTPConfig(otp, 0);
            assist.WriteOTPLock(Tuple.Create((byte)0x5A, (byte)0xA5));

            Assert.Equal(0x1234, assist.ReadOTPSerialNumber().SN1);
            Assert.Equal(Tuple.Create((byte)0x5A, (byte)0xA5), assist.ReadOTPLock());
            // After the burn, OTP bytes 0x3AA and 0x3EE read 0x57 and 0x09, and the configuration
            // reports that it can no longer be written.
            Assert.Equal(0x57, assist.Read(0x3AA).Value);
            Assert.Equal(0x09, assist.Read(0x3EE).Value);
            Assert.False(otp.CanWrite);
        }

        [Fact]
        public void AnOTPAlreadyWrittenIsNotWrittenAgain()
        {
            // Clearing byte 0x3A8 to 0x00 is enough for the board to count the OTP as already
            // written, so WriteOTPConfig refuses.
            Plug(Board(Otp.Replace("0x03A8\t0xFF", "0x03A8\t0x00")));
            var memory = Prepare();

            Assert.Throws<OTPMemoryHasAlreadyBeenWrittenException>(() => assist.WriteOTPConfig(memory.ConfigurationOTP, 0));
        }

        [Fact]
        public void ASerialNumberThatDoesNotReadBackFails()
        {
            Plug(Board());
            var memory = Prepare();
            // With 0x3DE burned to 0x00 beforehand, SN1 0x1234 does not read back after the write,
            // and the serial-number write throws.
            assist.WriteOTP(0x3DE, 0x00);
            memory.ConfigurationOTP.SN.SN1 = 0x1234;

            Assert.Throws<OTPMemoryWriteFailedException>(() => assist.WriteOTPConfig(memory.ConfigurationOTP.SN, 0));
        }
        [Fact]
        public void BurnsAPicModulesFlash()
        {
            Plug(PicBoard());
            // PicProductStatus identifies the module and its product, which DefaultActiveChip
            // needs.
            assist.PicProductStatus();
            var memory = EncoderManager.Instance.DefaultActiveChip.MemoryMap;
            memory.ConfigurationRAM.Core.CopyFromWOTarget(memory.ConfigurationFirstChoice.Core);
            // The chained assignment gives RAM and OTP the same 5 V option before the OTP core
            // copies the remaining RAM settings.
            memory.ConfigurationRAM.Core.Voltage = memory.ConfigurationOTP.Core.Voltage = EncoderManager.Instance.GetVoltageOption(5.0, 0);
            memory.ConfigurationOTP.Core.CopyFromWOTarget(memory.ConfigurationRAM.Core);
            memory.ConfigurationRAM.LUT.LUTOption = memory.ConfigurationOTP.LUT.LUTOption = LUTOption.Default;
            memory.ConfigurationOTP.SN.SN1 = 0x1234;

            // Flash takes a map from chip index to configuration; after ResetPicProduct, parameter
            // 16 holds SN1 and parameter 0x04 reads 0x57.
            assist.WritePicProductFlash(new Dictionary<int, EncoderConfigurationBase> { { 0, memory.ConfigurationOTP } });
            assist.ResetPicProduct();

            Assert.Equal(0x1234, assist.ReadPicProductParam(16).Value);
            Assert.Equal(0x57, assist.ReadParameter(0x04).Value);
        }

        [Fact]
        public void SwitchesTheSupplyAndTheModes()
        {
            Plug(new AssistBoard(Dump(1), 0x30, 0x0012, 0x01) { MinVoltage = 3 });

            Assert.Equal(5.0, assist.SetVDDValue(5).SupplyVoltage, 2);
            // With the board's minimum set to 3, DetectEncoderMinVoltage reports 3.3.
            Assert.Equal(3.3, assist.DetectEncoderMinVoltage());
            Assert.Equal(2.0, assist.Check2V().SupplyVoltage, 2);
            Assert.Equal(0, assist.Check2V().SupplyCurrent);
            Assert.Equal(3.0, assist.Check3V().SupplyVoltage, 2);
            // The sample draws 12 mA in CT mode and 15 mA in AP mode, compared to one decimal
            // place.
            Assert.Equal(12, assist.StartCT().SupplyCurrent, 1);
            Assert.Equal(15, assist.StartAP().SupplyCurrent, 1);
            Assert.Equal(InterfaceBoard.ModeEnum.AP_MODE, assist.Mode);
            Assert.Equal(15, assist.ReadPower().SupplyCurrent, 1);
            assist.ResetSensor();
            Assert.Equal(0, assist.ReadPower().SupplyVoltage);
            // The tuple calls StartP6 first and then reads Mode, so Item2 holds the mode after the
            // start.
            Assert.Equal(InterfaceBoard.ModeEnum.P6_MODE, (assist.StartP6(), assist.Mode).Item2);
            assist.ResetSensor();
            assist.StartQT();
            Assert.Equal(InterfaceBoard.ModeEnum.QT_MODE, assist.Mode);
            Assert.Equal(ResultStatus.Success, assist.Calibrate().Status);
            Assert.Equal(ResultStatus.Success, assist.TurboMode().Status);
            assist.ResetSensor();
            assist.StartCT();
            // Turbo mode stays set through ResetSensor and a new CT start.
            Assert.True(assist.IsTurboMode);

            assist.ResetPicProduct();
            Assert.Equal(0, assist.ReadPower().SupplyVoltage);
            // A request for 0 V leaves VDD at 3.3 V, and the supply then measures 3.3 V.
            assist.SetVDDValue(0);
            Assert.Equal(3.3, assist.VDD);
            Assert.Equal(3.3, assist.ReadPower().SupplyVoltage, 1);
        }

        [Fact]
        public void AModeLeftOnlyByPowerOffRejectsAnotherMode()
        {
            Plug(Board());
            assist.StartAP();

            // Leaving AP mode needs a power-off first, so a direct CT request throws and the mode
            // does not change.
            Assert.Throws<AssistException>(() => assist.StartCT());
            Assert.Equal(InterfaceBoard.ModeEnum.AP_MODE, assist.Mode);
        }

        [Fact]
        public void AFailedCalibrationLeavesTheEncoderInCTModeAndALaterRequestCalibrates()
        {
            var board = Plug(new AssistBoard(Dump(1), 0x30, 0x0012, 0x01) { CalibrationError = 0xFB });
            assist.StartCT();

            // While calibration fails, StartAP reports Failed and the encoder stays in CT mode;
            // once the error is cleared, the same request succeeds.
            Assert.Equal(ResultStatus.Failed, assist.StartAP().Status);
            Assert.Equal(InterfaceBoard.ModeEnum.CT_MODE, assist.Mode);
            board.CalibrationError = 0;
            Assert.Equal(15, assist.StartAP().SupplyCurrent, 1);
            Assert.Equal(InterfaceBoard.ModeEnum.AP_MODE, assist.Mode);
        }

        [Fact]
        public void AP6RequestAfterAResetIsSentAgain()
        {
            var board = Plug(Board());
            assist.ResetSensor();
            Assert.Equal(ResultStatus.Success, assist.StartP6().Status);
            assist.ResetSensor();
            // The second P6 request after a reset has to reach the board again, so the injected
            // init error makes it fail.
            board.InitError = 0xFB;

            Assert.Equal(ResultStatus.Failed, assist.StartP6().Status);
        }

        [Fact]
        public void MeasuresPositions()
        {
            var board = Plug(Board());
            Prepare();
            assist.ReferenceAvailable = true;
            assist.StartRAM();

            var first = (CounterRefResult)assist.ReadSingleMeasurement();
            var second = (CounterRefResult)assist.ReadSingleMeasurement();
            // Each read advances the AB counter by 10 and the reference counter by 40.
            Assert.Equal(10, second.ABCounter - first.ABCounter);
            Assert.Equal(40, second.ABCounterRef - first.ABCounterRef);
            // The ADC position is 3 % of 65536, which is 1966, and both multi-ADC channels read 4
            // %, which is 2621.
            Assert.Equal(65536 * 3 / 100, assist.ReadADC().EncoderPosition);
            Assert.Equal(new[] { 65536 * 4 / 100, 65536 * 4 / 100 }, assist.ReadMultiADC(2, true).MultiEncoderPosition);

            assist.ResetUponIndex = true;
            board.Speed = 1;
            // With ResetUponIndex set and speed 1, the read shows one index pulse and an AB count
            // of 40.
            var counter = (CounterRefResult)assist.ReadSingleMeasurement();
            Assert.Equal(1, counter.IndexCounter);
            Assert.Equal(40, counter.ABCounter);

            var points = new List<Tuple<int, int, sbyte>>();
            // Each triggered point is an (index, value, direction) tuple; ReadABI(1024) must
            // deliver indices 0 to 1023, with exactly one point carrying a nonzero direction,
            // POSITIVE.
            EventHandler received = (sender, e) => points.Add(((HIDCommunication.TriggeredMeasurementPointReceivedEventArgs)e).Value);
            assist.NewTriggeredMeasurementPointReceived += received;
            Assert.Equal(ResultStatus.Success, assist.ReadABI(1024).Result.Status);
            assist.NewTriggeredMeasurementPointReceived -= received;
            Assert.Equal(Enumerable.Range(0, 1024), points.Select(p => p.Item1));
            Assert.Equal((sbyte)InterfaceBoard.FirstIndexDirection.POSITIVE, Assert.Single(points, p => p.Item3 != 0).Item3);

            assist.StopEncoder();
            assist.StartQT();
            ElectricalTestResult pins = assist.GetQTPinFreq();
            // In QT mode the pins read 256000 Hz on A1 and B1, 1000 Hz on I1 and 0 on A2.
            Assert.Equal(new[] { 256000.0, 256000, 1000, 0 }, new[] { pins.FreqA1, pins.FreqB1, pins.FreqI1, pins.FreqA2 });
        }

        [Theory]
        [InlineData("counter", MeasurementModeEnum.NORMAL, false, typeof(CounterResult))]
        [InlineData("counter", MeasurementModeEnum.DAQ, true, typeof(MultiEncoderPositionRefResult))]
        [InlineData("counter", MeasurementModeEnum.TRIGGERED, true, typeof(CommandResult))]
        [InlineData("ssi", MeasurementModeEnum.NORMAL, true, typeof(MultiEncoderPositionRefResult))]
        [InlineData("pic", MeasurementModeEnum.NORMAL, true, typeof(ReadPicProductResult))]
        public void ASingleMeasurementIsReadAsTheProductAndTheModeAsk(string product, MeasurementModeEnum measurement, bool reference, Type result)
        {
            Plug(product == "pic" ? PicBoard() : Board());
            assist.StartCT();
            if (product == "ssi")
                EncoderManager.Instance.SetProduct(Product.Product.CreateFromDB(9, "PO_0009-000000", File.ReadAllText(SampleProduct.ProductFile)
                    .Replace("ENC_TYPE\t0x01", "ENC_TYPE\t0x0C"), "", File.ReadAllText(SampleProduct.MemoryFile)));
            assist.MeasurementMode = measurement;
            assist.ReferenceAvailable = reference;

            BaseResult measured = assist.ReadSingleMeasurement();

            Assert.IsType(result, measured);
            Assert.Equal(ResultStatus.Success, measured.Status);
            // For PIC frames, the CRC must check out and no error or warning may be set; other
            // result types pass this line trivially.
            Assert.True(!(measured is ReadPicProductResult frame) || frame.CheckCRCOK && !frame.Error && !frame.Warning);
        }

        [Fact]
        public void ReadsAndWritesTheChipsMemoryAndThePicParameters()
        {
            Plug(new AssistBoard(Dump(2), 0x30, 0x0012, 0x01, 0x02) { PicCode = new byte[] { 4, 1, 3, 1 } });

            // On the twin board, SetSensor(2) selects the second chip, which all writes below go
            // to.
            Assert.Equal(2, assist.SetSensor(2).Value);
            assist.Write(0x10, 0xAB);
            assist.WriteParameter(0x14, 0x05);
            assist.WriteLUT(0x1FF, 0xABC);
            assist.WriteOTP(0x3DE, 0x12);
            assist.WritePicProductParam(7, 0xBEEF);
            Assert.Equal(0xAB, assist.Read(0x10).Value);
            Assert.Equal(0x05, assist.ReadParameter(0x14).Value);
            Assert.Equal(0xABC, assist.ReadLUT(0x1FF).Value);
            Assert.Equal(0x12, assist.Read(0x3DE).Value);
            Assert.Equal(0xBEEF, assist.ReadPicProductParam(7).Value);

            // After switching back, the first chip still reads 0xFF at 0x10 and 0x3DE, so the
            // earlier writes reached only the second chip.
            Assert.Equal(0, assist.SwitchSensor().Value);
            Assert.Equal(0xFF, assist.Read(0x10).Value);
            Assert.Equal(0xFF, assist.Read(0x3DE).Value);
        }

        [Fact]
        public async Task ASensorBeyondThoseAttachedIsNotSelected()
        {
            Plug(Board());

            // Selecting a second chip on a one-chip board runs on its own task, so a hang ends in
            // a failed WhenAny check after 10 seconds instead of blocking the test run.
            Task<ReadParameterResult> select = Task.Run(() => assist.SetSensor(2));

            Assert.Same(select, await Task.WhenAny(select, Task.Delay(10000)));
            Assert.Equal(ResultStatus.Failed, select.Result.Status);
        }
    }
}
