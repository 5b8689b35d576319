/*
 * Runs the sample product's limit-file test sequences against a simulated Assist board and checks
 * the readings, limit verdicts and protocol flags. The OTP dump is patched so the chip reports
 * wafer, die and lot data. Each test gets a fresh fixture: the constructor activates the product
 * and opens the encoder connection over HID to the board, and Dispose unplugs it again. Sequences
 * come from the product itself or are parsed from limit text, and Run executes their tests in
 * order against one shared protocol.
 */
using System;
using System.IO;
using System.Linq;
using Assist;
using Quanorix.API.Communication;
using Quanorix.API.FileImport;
using Quanorix.API.Hardware;
using Quanorix.API.Test;
using Xunit;

namespace Quanorix.API.Tests
{
    /// <summary>The production test sequence of the sample product on the Assist board stand-in.</summary>
    public class TestSequenceTests : IDisposable
    {
        /// <summary>The sample chip with its wafer data: lot "LOT_42", wafer 7, die X 12, Y 34.</summary>
        static readonly string Otp = InterfaceBoardTests.Otp.Replace("0x0222\t0xFF", "0x0222\t0x07")
            .Replace("0x03FE\t0xFF", "0x03FE\t0x0C").Replace("0x03FF\t0xFF", "0x03FF\t0x22")
            + string.Concat("LOT_42".Select((c, i) => $"\n0x{0x3E1 + i:X4}\t0x{(int)c:X2}"));

        readonly InterfaceBoard assist = InterfaceBoard.Instance;
        /// <summary>
        /// The fixture is built per test instance, so property changes such as MinVoltage or
        /// Current affect only the test that makes them.
        /// </summary>
        readonly AssistBoard board = new AssistBoard(InterfaceBoardTests.Dump(1, Otp), 0x30, 0x0012, 0x01);

        public TestSequenceTests()
        {
            SampleProduct.Activate();
            // The communicator has to be assigned before OpenUSB, which opens the connection
            // through it; EncoderStatus then runs on the open connection.
            assist.EncoderCommunicator = new HIDCommunication(board);
            assist.OpenUSB().Wait();
            assist.EncoderStatus();
        }

        /// <summary>
        /// xUnit calls Dispose after every test, so each test starts from an unplugged board.
        /// </summary>
        public void Dispose() => InterfaceBoardTests.Unplug();

        /// <summary>
        /// Parses limit-file text into a TestSequence; the text must start with a header line,
        /// which is why callers prefix "Test\n".
        /// </summary>
        static TestSequence Sequence(string limits) => new LimitFileReader().Read(DataBlob.StringToBlobArray(limits), 0);

        static string Limits => File.ReadAllText(SampleProduct.LimitFile);

        TestProtocol Run(TestSequence sequence)
        {
            // All tests write into this one protocol, so AllInLimits, Abort and HasThrownException
            // reflect the whole run.
            var protocol = new TestProtocol("operator", EncoderManager.Instance.ActiveProduct, null);
            foreach (var test in sequence.Tests)
                test.Execute(protocol);
            return protocol;
        }

        [Fact]
        public void RunsTheProductsTestSequence()
        {
            var sequence = EncoderManager.Instance.ActiveProduct.Sequence;

            var protocol = Run(sequence);

            Assert.True(protocol.AllInLimits);
            Assert.False(protocol.HasThrownException);
            var supply = (SupplyTest)sequence.Tests[0];
            Assert.Equal(2.0, supply.Results["VDD_LV"].Value, 2);
            Assert.Equal(5.0, supply.Results["VDD_CT"].Value, 2);
            Assert.Equal(12.0, supply.Results["IDD_CT"].Value, 1);
            Assert.Equal(15.0, supply.Results["IDD_AP"].Value, 1);
            Assert.Equal(6, supply.Results[Test.Test.BLOCK_KEY].Value);
            var communication = (CommunicationTest)sequence.Tests[1];
            Assert.Equal(0x800, communication.Results["COM_Version"].Value);
            Assert.Equal(1, communication.Results["COM_TSMC"].Value);
            Assert.Equal(5, communication.Results[Test.Test.BLOCK_KEY].Value);
            Assert.Equal("LOT_42", communication.DIDataResult.TSMC);
            Assert.Equal(7, communication.DIDataResult.WaferNo);
        }
    
        [Theory]
        [InlineData("V5", true)]
        [InlineData("V3V3", false)]
        [InlineData("V3V3", true)]
        public void SupplyTestPassesAtEachVoltageCalibratedOrNot(string voltage, bool calibrated)
        {
            // Lowering the board's minimum voltage allows the 3.3 V supply case to be driven.
            board.MinVoltage = 3.0;
            if (calibrated)
                assist.TurboMode();
            // The header row names the supply test with its parameters, followed by 9 or 6 and
            // then 9. Limit rows three to eight of the product file are kept, and every 4.5 to 5.5
            // range is widened to 3.2 to 5.5 so a 3.3 V reading passes. The three CAL rows are
            // appended.
            string supply = $"TEST_Supply\tVoltage={voltage},Calibrated={calibrated}\t{(calibrated ? 9 : 6)}\t9\n"
                + string.Join("\n", Limits.Split('\n').Skip(2).Take(6).Select(l => l.Replace("4.5\t5.5", "3.2\t5.5")))
                + "\nVDD_CAL\t\t3.2\t5.5\tV\t1\nIDD_CAL\t\t14\t16\tmA\t1\ndIDD_AP-CAL\t\t-1\t1\tmA\t1";
            var sequence = Sequence("Test\n" + supply);

            var protocol = Run(sequence);

            Assert.True(protocol.AllInLimits);
            var test = (SupplyTest)sequence.Tests[0];
            Assert.Equal(voltage == "V5" ? 5.0 : 3.3, test.Results["VDD_CT"].Value, 1);
            Assert.Equal(calibrated ? 9 : 6, test.Results[Test.Test.BLOCK_KEY].Value);
            // The dIDD_AP-CAL result is expected only when Calibrated is true.
            Assert.Equal(calibrated, test.Results.ContainsKey("dIDD_AP-CAL"));
        }

        [Fact]
        public void AReadingOutsideItsLimitFailsTheSequence()
        {
            // A 30 mA supply current puts IDD_CT outside its limit.
            board.Current = 30;
            var sequence = EncoderManager.Instance.ActiveProduct.Sequence;

            var protocol = Run(sequence);

            Assert.False(protocol.AllInLimits);
            Assert.False(sequence.Tests[0].Results["IDD_CT"].IsOK);
            Assert.Equal(5, sequence.Tests[0].Results[Test.Test.BLOCK_KEY].Value);
            Assert.Equal(Definitions.TestAbortReasonEnum.LimitsNotMet, protocol.Abort);
            Assert.False(protocol.HasThrownException);
        }

        [Fact]
        public void AMissingLimitFailsItsResultButIsNotTakenForAnException()
        {
            var sequence = Sequence(Limits);
            // Removing these limits from the communication test leaves COM_ChipX without a range
            // to check.
            sequence.Tests[1].Limits.Remove(Test.Test.BLOCK_KEY);
            sequence.Tests[1].Limits.Remove("COM_ChipX");

            var protocol = Run(sequence);

            Assert.False(protocol.HasThrownException);
            Assert.False(sequence.Tests[1].Results["COM_ChipX"].IsOK);
            Assert.Equal(4, sequence.Tests[1].Results[Test.Test.BLOCK_KEY].Value);
            Assert.Equal("LOT_42", ((CommunicationTest)sequence.Tests[1]).DIDataResult.TSMC);
        }

        [Fact]
        public void ATestTheLibraryCannotRunFails()
        {
            // TEST_Torque is a test name the reader cannot map, so the one test in this sequence
            // is a NonExecutableTest.
            var sequence = Sequence("Test\nTEST_Torque\t\t1\t1\nTORQUE\t\t0\t1\tNm\t1");

            var protocol = Run(sequence);

            Assert.IsType<NonExecutableTest>(sequence.Tests.Single());
            Assert.False(protocol.AllInLimits);
            Assert.True(protocol.HasThrownException);
        }

        [Fact]
        public void WithoutAProtocolTheTestsStillRun()
        {
            // The full product limits get the unrunnable torque test appended, so the run mixes
            // tests that can run with one that cannot.
            var sequence = Sequence(Limits.TrimEnd() + "\nTEST_Torque\t\t1\t1\nTORQUE\t\t0\t1\tNm\t1");

            foreach (var test in sequence.Tests)
                test.Execute(null);

            Assert.All(sequence.Tests, test => Assert.Equal(Test.Test.TestStateEnum.FINISHED, test.State));
            Assert.Equal(5.0, sequence.Tests[0].Results["VDD_CT"].Value, 2);
            Assert.Equal("LOT_42", ((CommunicationTest)sequence.Tests[1]).DIDataResult.TSMC);
        }
    }
}
