/*
 * Wraps each Assist board command in a method that sends one report and turns the answer into a
 * typed result. Public commands go through Send, which calls Transact to write the report and read
 * the answer under _lock. Send then runs a per-command parse over the answer's data bytes and
 * applies the status byte with SetStatus. Faults thrown as AssistException become Failed results
 * in Send, while Connect lets its exception surface through the task. The stream is either the one
 * given to the constructor or a HID device found by vendor and product id. ReadABI keeps the lock
 * for a whole capture so its follow-up reports are not mixed with other commands.
 */
using HidSharp;
using Quanorix.API.Definitions;
using Quanorix.API.Exceptions;
using Quanorix.API.PicProduct;
using Quanorix.API.Results;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Quanorix.API.Communication
{
    /// <summary>
    /// Talks to the Assist board over USB HID. Every command is one exchange of 65-byte reports:
    /// <code>
    /// command report: [0] report ID 0x00 | [1] command byte | [2..64] payload
    /// answer report:  [0] report ID 0x00 | [1..2] confirmation 0xA5, command byte | [3] status | [4..64] data
    /// </code>
    /// The status byte is 0x00 when the board executed the command, else one of the
    /// <see cref="AssistErrorCodes"/>; it goes into ErrorCode with Status Failed. Multi-byte
    /// values are sent MSB first. Supply answers carry the voltage and current as raw counts
    /// (SUPPLY_V_MULTI V and SUPPLY_A_MULTI mA a count), then the connected breakout board; the
    /// booster voltage is a raw count of BOOSTER_MULTI V and the commanded VDD one of VDD_MULTI V.
    /// ReadABI is answered by one answer report per captured point.
    /// </summary>
    public class HIDCommunication : IEncoderCommmunication
    {
        /// <summary>
        /// Vendor and product id are used only when no stream was given to the constructor.
        /// </summary>
        public const int VENDOR_ID = 0x04D8;
        public const int PRODUCT_ID = 0xF3A1;
        /// <summary>
        /// One report ID byte plus 64 bytes of report body.
        /// </summary>
        public const int REPORT_LENGTH = 65;
        /// <summary>
        /// Report ID, two confirmation bytes and the status come first, so a parse lambda's index 0
        /// is report byte 4 and it has 61 bytes to read.
        /// </summary>
        private const int DATA_OFFSET = 4;
        /// <summary>
        /// Set only on a HID stream that Connect opens; a given stream keeps its own read
        /// behaviour.
        /// </summary>
        private const int READ_TIMEOUT_MS = 2000;

        public const ushort ADDR_OTP_START = 0x200;
        public const ushort ADDR_OTP_END = 0x3FF;
        public const ushort ADDR_OTP_LUT_START = 0x226;
        public const ushort ADDR_OTP_LUT_LENGTH = 0x180;
        public const ushort ADDR_OTP_C1_IOCONFIGCTRL = 0x213;
        public const ushort ADDR_OTP_C2_IOCONFIGCTRL = 0x3D0;
        /// <summary>
        /// Written in decimal: 122 is 0x7A, just below the package bytes 0x7C-0x7D and the type
        /// byte 0x7E.
        /// </summary>
        public const ushort ADDR_CHIPVERSION = 122;
        public const ushort ADDR_ENCODER_ID_TYPE = 0x7E;
        public static readonly ushort[] ADDR_ENCODER_ID_PACKAGE = { 0x7C, 0x7D };

        /// <summary>Command bytes of the Assist board.</summary>
        public enum Command : byte
        {
            /// <summary>
            /// Values start at 0x01 and each following name takes the next one, so the order is the
            /// wire protocol: SET_CT_MODE is 0x02 and READ_ABI, the 32nd name, is 0x20. Inserting
            /// or moving a name shifts every later command byte.
            /// </summary>
            READ_FIRMWARE = 0x01, SET_CT_MODE, SET_P6_MODE, SET_VDD, READ_POWER, INIT_MODE, CALIBRATE, DAQ,
            READ_ADC, MULTI_READ_ADC, WRITE_PARAM, READ_PARAM, WRITE_LUT, READ_LUT, WRITE_OTP, READ, WRITE,
            VERSION, APPLICATION_MODE, CHECK_2V, CHECK_3V, ELECTRIC_TEST, MEASURE_ELECTRIC_TEST, RESET_SENSOR,
            CHANGE_SENSOR, START_COUNTER_1, START_COUNTER_2, START_COUNTER_1_REF, START_COUNTER_2_REF,
            START_ABI_1, START_ABI_2, READ_ABI, STOP_COUNTER_REF, STOP_COUNTER, READ_COUNTER_32,
            READ_COUNTER_32_REF, READ_COUNTER, CHANGE_Z0_COUNT, TURBO_MODE, START_SSI_ALL, START_SSI_1,
            START_SSI_2, READ_SSI_1, READ_SSI_2, READ_SSI_ALL, PIC_FW_VERSION, RESET_PIC, READ_PIC_PARAM,
            WRITE_PIC_PARAM, WRITE_PIC_FLASH, PIC_TO_APP_MODE, START_PIC_SSI, READ_PIC_SSI, START_REF_COUNTER
        }

        /// <summary>One point captured on an ABI edge: (edge number, reference count, index direction).</summary>
        public class TriggeredMeasurementPointReceivedEventArgs : EventArgs
        {
            /// <summary>
            /// Tuple order is edge number, reference count, index direction.
            /// </summary>
            public TriggeredMeasurementPointReceivedEventArgs(Tuple<int, int, sbyte> value) { Value = value; }
            public Tuple<int, int, sbyte> Value { get; }
        }

        public event PropertyChangedEventHandler ConnectionChanged;
        /// <summary>
        /// Raised from ReadABI's pool thread while _lock is held, once per point; the delegate is a
        /// plain EventHandler, so handlers cast the args to
        /// TriggeredMeasurementPointReceivedEventArgs.
        /// </summary>
        public event EventHandler TriggeredMeasurementPointsReceived;

        /// <summary>
        /// Held from a report's write until its answer is read, so each answer pairs with its own
        /// command.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Owned by the caller: Disconnect never disposes it.
        /// </summary>
        private readonly Stream _givenStream;
        /// <summary>
        /// Null means disconnected; IsConnected reads it without taking the lock.
        /// </summary>
        private Stream _stream;

        /// <summary>Finds the board by its vendor and product id on Connect.</summary>
        public HIDCommunication() { }

        /// <summary>Talks through a stream that is already open, in place of the USB device.</summary>
        public HIDCommunication(Stream stream) { _givenStream = stream; }

        #region Connection
        /// <summary>
        /// Runs on a pool thread. A missing or unopenable device faults the returned task with
        /// NotConnectedException, and ConnectionChanged is raised only after success, outside the
        /// lock.
        /// </summary>
        public Task Connect()
        {
            return Task.Run(() =>
            {
                lock (_lock)
                {
                    if (_givenStream != null)
                        _stream = _givenStream;
                    else
                    {
                        HidDevice device = DeviceList.Local.GetHidDeviceOrNull(VENDOR_ID, PRODUCT_ID);
                        if (device == null || !device.TryOpen(out HidStream hidStream))
                            throw new NotConnectedException();
                        // A Read waiting longer than 2 s fails, and ReadAnswer turns IOException
                        // or TimeoutException into NoAnswerException.
                        hidStream.ReadTimeout = READ_TIMEOUT_MS;
                        _stream = hidStream;
                    }
                }
                ConnectionChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsConnected)));
            });
        }

        /// <summary>
        /// Disposes only a stream this class opened, and raises ConnectionChanged even when already
        /// disconnected.
        /// </summary>
        public void Disconnect()
        {
            lock (_lock)
            {
                if (_stream != _givenStream)
                    _stream?.Dispose();
                _stream = null;
            }
            ConnectionChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsConnected)));
        }

        public bool IsConnected() => _stream != null;
        #endregion

        #region Transport
        /// <summary>
        /// High byte 0xA5, low byte the command: READ_FIRMWARE gives 0xA501, matching answer bytes
        /// 1-2 read MSB first.
        /// </summary>
        private static ushort Confirmation(Command command) => (ushort)(0xA500 | (byte)command);

        /// <summary>Sends one command report and returns the answer report; transport faults throw.</summary>
        private byte[] Transact(Command command, byte[] payload)
        {
            lock (_lock)
            {
                if (_stream == null)
                    throw new NotConnectedException();
                // Byte 0 stays 0 as the report ID.
                var report = new byte[REPORT_LENGTH];
                report[1] = (byte)command;
                // Payloads here are at most 4 bytes; one longer than 63 would make CopyTo throw
                // ArgumentException, which Send does not catch.
                payload.CopyTo(report, 2);
                try
                {
                    _stream.Write(report, 0, REPORT_LENGTH);
                }
                catch (IOException)
                {
                    throw new NoAnswerException(Confirmation(command), 0);
                }
                // Reading inside the same lock keeps another thread's command from taking this
                // answer.
                return ReadAnswer(command);
            }
        }

        /// <summary>
        /// Takes no lock itself; both callers, Transact and ReadABI, hold _lock around it.
        /// </summary>
        private byte[] ReadAnswer(Command command)
        {
            var answer = new byte[REPORT_LENGTH];
            int length;
            try
            {
                length = _stream.Read(answer, 0, REPORT_LENGTH);
            }
            catch (Exception ex) when (ex is IOException || ex is TimeoutException)
            {
                throw new NoAnswerException(Confirmation(command), 0);
            }
            // Zero bytes means no report arrived, as a given stream returns when it has nothing
            // queued.
            if (length == 0)
                throw new NoAnswerException(Confirmation(command), 0);
            // A report must reach past the status byte: 1 to 4 bytes are rejected, and any bytes
            // not delivered stay zero for the parsers.
            if (length <= DATA_OFFSET)
                throw new ZeroLengthAnswerException(answer.Take(length).ToArray());
            // Built as a short, which is negative because 0xA5 has its top bit set, so the
            // comparison casts it to ushort; 0xA5, 0x20 gives 0xA520, the READ_ABI confirmation.
            short received = (short)(answer[1] << 8 | answer[2]);
            if ((ushort)received != Confirmation(command))
                throw new InvalidAnswerException(Confirmation(command), received);
            return answer;
        }

        /// <summary>
        /// Runs one command and parses the answer's data into a result. A status byte other than 0
        /// fails the result with that code; a transport fault fails it with the exception.
        /// </summary>
        private T Send<T>(Command command, Func<byte[], T> parse, params byte[] payload) where T : BaseResult
        {
            T result;
            try
            {
                // Parsing comes before SetStatus, so a result with a nonzero status still holds
                // whatever the parser read from the data bytes.
                byte[] answer = Transact(command, payload);
                result = parse(answer.Skip(DATA_OFFSET).ToArray());
                SetStatus(result, answer[3]);
            }
            catch (AssistException ex)
            {
                // After a fault the parser runs over 61 zero bytes, so the caller still gets the
                // expected result type with zero values; parsers with side effects, such as
                // ChangeZ0Count's, run too.
                result = parse(new byte[REPORT_LENGTH - DATA_OFFSET]);
                result.Status = ResultStatus.Failed;
                // A missing connection gets its own code; every other AssistException maps to
                // EXCEPTION.
                result.ErrorCode = (int)(ex is NotConnectedException ? ErrorMessage.NOT_CONNECTED : ErrorMessage.EXCEPTION);
                result.Exception = ex;
                result.Message = ex.Message;
            }
            return result;
        }

        private static void SetStatus(BaseResult result, byte status)
        {
            // Status 0 leaves the result's status as constructed.
            if (status == 0)
                return;
            result.Status = ResultStatus.Failed;
            result.ErrorCode = status;
            // A status defined in AssistErrorCodes uses its description; otherwise the message
            // shows the byte in two hex digits, so status 7 would read "Assist board error 0x07".
            result.Message = Enum.IsDefined(typeof(AssistErrorCodes), (int)status)
                ? ((AssistErrorCodes)status).GetDescription()
                : $"Assist board error 0x{status:X2}";
        }

        /// <summary>
        /// For commands whose answer data is not read.
        /// </summary>
        private CommandResult Command0(Command command, params byte[] payload) => Send(command, d => new CommandResult(), payload);

        /// <summary>
        /// Big-endian readers: 0xFF, 0xFE gives 65534 from Word, and Short reinterprets it as -2.
        /// </summary>
        private static ushort Word(byte[] d, int i) => (ushort)(d[i] << 8 | d[i + 1]);
        private static short Short(byte[] d, int i) => (short)Word(d, i);
        /// <summary>
        /// Four bytes MSB first: FF FF FF FE gives -2.
        /// </summary>
        private static int Int(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
        private static byte[] Bytes(ushort value) => new[] { (byte)(value >> 8), (byte)value };
        /// <summary>
        /// Address then value, both MSB first: Bytes(0x213, 5) is 02 13 00 05; byte-valued writes
        /// go out with a zero high byte.
        /// </summary>
        private static byte[] Bytes(ushort address, ushort value) => Bytes(address).Concat(Bytes(value)).ToArray();
        /// <summary>
        /// Argument i sets bit i: Flags(true, false) is 1, Flags(false, true) is 2, Flags() is 0.
        /// </summary>
        private static byte Flags(params bool[] bits) => (byte)bits.Select((b, i) => b ? 1 << i : 0).Sum();

        private static T Supply<T>(T result, byte[] d) where T : SupplyResult
        {
            result.SupplyVoltage = Word(d, 0) * GlobalDefinitions.SUPPLY_V_MULTI;
            result.SupplyCurrent = Word(d, 2) * GlobalDefinitions.SUPPLY_A_MULTI;
            // The byte is cast to BobEnum without a range check.
            result.ConnectedBoB = (BobEnum)d[4];
            return result;
        }

        private SupplyResult Supply(Command command, params byte[] payload) => Send(command, d => Supply(new SupplyResult(), d), payload);

        /// <summary>Data: count, that many positions (int), reference AB counter (int), reference index counter (short).</summary>
        private static MultiEncoderPositionRefResult Positions(byte[] d)
        {
            var result = new MultiEncoderPositionRefResult();
            // Capping at 8 keeps every read inside the 61 data bytes: 1 + 4·8 + 4 + 2 = 39.
            int count = Math.Min((int)d[0], 8);
            for (int i = 0; i < count; i++)
                result.MultiEncoderPosition.Add(Int(d, 1 + 4 * i));
            // FirstOrDefault gives 0 when the count is 0.
            result.EncoderPosition = result.MultiEncoderPosition.FirstOrDefault();
            // The reference fields follow the positions: with count 2, positions sit at 1 and 5,
            // the reference AB counter at 9 and the reference index counter at 13.
            result.ABCounterRef = Int(d, 1 + 4 * count);
            result.IndexCounterRef = Short(d, 5 + 4 * count);
            return result;
        }

        /// <summary>
        /// Address echoes the requested one; the value is data bytes 0-1.
        /// </summary>
        private static ReadParameterResult Parameter(ushort address, byte[] d) => new ReadParameterResult { Address = address, Value = Word(d, 0) };
        #endregion

        #region Board and supply
        /// <summary>
        /// Booster count in data bytes 0-1; the firmware text is ASCII from byte 2 up to the first
        /// zero byte, or up to the 61st data byte if none is zero.
        /// </summary>
        public FirmwareResult ReadFirmware() => Send(Command.READ_FIRMWARE, d => new FirmwareResult(new string(d.Skip(2).TakeWhile(c => c != 0).Select(c => (char)c).ToArray()))
        {
            BoosterVoltage = Word(d, 0) * GlobalDefinitions.BOOSTER_MULTI
        });

        /// <summary>
        /// Sent with no payload, so the result's Address is 0.
        /// </summary>
        public ReadParameterResult Version() => Send(Command.VERSION, d => Parameter(0, d));

        public CommandResult SetCTMode() => Command0(Command.SET_CT_MODE);

        public CommandResult SetP6Mode() => Command0(Command.SET_P6_MODE);

        public SupplyResult SetVDDValue(double vdd)
        {
            // Rounded to whole VDD_MULTI counts: if VDD_MULTI were 0.03125, 5 V would go out as
            // 160, 00 A0.
            SupplyResult result = Supply(Command.SET_VDD, Bytes((ushort)Math.Round(vdd / GlobalDefinitions.VDD_MULTI)));
            // Holds the requested value, not the rounded one the board received.
            result.CommandedSupplyVoltage = vdd;
            return result;
        }

        public SupplyResult ReadPower() => Supply(Command.READ_POWER);

        /// <summary>Data: supply answer, then flags: bit 0 single chip, bit 1 turbo, bit 2 pic module.</summary>
        public InitModeResult InitMode() => Send(Command.INIT_MODE, d => Supply(new InitModeResult
        {
            IsSingleChip = (d[5] & 1) != 0,
            IsTurbo = (d[5] & 2) != 0,
            IsPicModule = (d[5] & 4) != 0
        }, d));

        /// <summary>
        /// Bit 0 of the single payload byte carries isPicModule.
        /// </summary>
        public SupplyResult Calibrate(bool isPicModule = false) => Supply(Command.CALIBRATE, Flags(isPicModule));

        public SupplyResult ApplicationMode() => Supply(Command.APPLICATION_MODE);

        public SupplyResult Check2V() => Supply(Command.CHECK_2V);

        public SupplyResult Check3V() => Supply(Command.CHECK_3V);

        public SupplyResult ElectricTest() => Supply(Command.ELECTRIC_TEST);

        /// <summary>Data: the six pin frequencies A1, B1, I1, A2, B2, I2 in Hz (int).</summary>
        public ElectricalTestResult MeasureElectricTest() => Send(Command.MEASURE_ELECTRIC_TEST,
            d => new ElectricalTestResult(Enumerable.Range(0, 6).Select(i => (double)Int(d, 4 * i)).ToList()));

        public CommandResult ResetSensor() => Command0(Command.RESET_SENSOR);

        /// <summary>
        /// Value is data byte 0 alone; Address stays at its default.
        /// </summary>
        public ReadParameterResult ChangeSensor() => Send(Command.CHANGE_SENSOR, d => new ReadParameterResult { Value = d[0] });

        public CommandResult TurboMode() => Command0(Command.TURBO_MODE);

        /// <summary>
        /// A lambda cannot capture an out parameter, so the parser writes a local that is copied
        /// out afterwards. Data byte 0 nonzero means enabled, and a fault leaves enabled false.
        /// </summary>
        public CommandResult ChangeZ0Count(out bool enabled)
        {
            bool state = false;
            CommandResult result = Send(Command.CHANGE_Z0_COUNT, d =>
            {
                state = d[0] != 0;
                return new CommandResult();
            });
            enabled = state;
            return result;
        }
        #endregion

        #region Memory
        /// <summary>
        /// The byte value travels as a 16-bit word with high byte 0.
        /// </summary>
        public CommandResult WriteParam(ushort address, byte value) => Command0(Command.WRITE_PARAM, Bytes(address, value));

        public ReadParameterResult ReadParam(ushort address) => Send(Command.READ_PARAM, d => Parameter(address, d), Bytes(address));

        public CommandResult WriteLUT(ushort address, ushort value) => Command0(Command.WRITE_LUT, Bytes(address, value));

        public ReadParameterResult ReadLUT(ushort address) => Send(Command.READ_LUT, d => Parameter(address, d), Bytes(address));

        public CommandResult WriteOTP(ushort address, byte value) => Command0(Command.WRITE_OTP, Bytes(address, value));

        public ReadParameterResult Read(ushort address) => Send(Command.READ, d => Parameter(address, d), Bytes(address));

        public CommandResult Write(ushort address, byte value) => Command0(Command.WRITE, Bytes(address, value));
        #endregion

        #region Measurement
        public CommandResult DAQ() => Command0(Command.DAQ);

        public EncoderPositionResult ReadADC() => Send(Command.READ_ADC, d => new EncoderPositionResult { EncoderPosition = Int(d, 0) });

        /// <summary>
        /// Count is cast to one byte; bit 0 of the flags byte is isPicProduct and bit 1 is
        /// referenceAvailable.
        /// </summary>
        public MultiEncoderPositionRefResult MultiReadADC(int nbrOfChips, bool isPicProduct, bool referenceAvailable) =>
            Send(Command.MULTI_READ_ADC, Positions, (byte)nbrOfChips, Flags(isPicProduct, referenceAvailable));

        public CommandResult StartCounter1() => Command0(Command.START_COUNTER_1);

        public CommandResult StartCounter2() => Command0(Command.START_COUNTER_2);

        public CommandResult StartCounter1Ref() => Command0(Command.START_COUNTER_1_REF);

        public CommandResult Startcounter2Ref() => Command0(Command.START_COUNTER_2_REF);

        public CommandResult StartRefCounter() => Command0(Command.START_REF_COUNTER);

        public CommandResult StopCounterRef() => Command0(Command.STOP_COUNTER_REF);

        public CommandResult StopCounter() => Command0(Command.STOP_COUNTER);

        /// <summary>Data: AB counter (int), index counter (short), reference AB counter (int), reference index counter (short).</summary>
        public CounterResult ReadCounter32() => Send(Command.READ_COUNTER_32, d => new CounterResult { ABCounter = Int(d, 0), IndexCounter = Short(d, 4) });

        /// <summary>
        /// Twelve data bytes: AB counter at 0, index counter at 4, reference AB counter at 6,
        /// reference index counter at 10.
        /// </summary>
        public CounterRefResult ReadCounter32Ref() => Send(Command.READ_COUNTER_32_REF, d => new CounterRefResult
        {
            ABCounter = Int(d, 0),
            IndexCounter = Short(d, 4),
            ABCounterRef = Int(d, 6),
            IndexCounterRef = Short(d, 10)
        });

        public CounterResult ReadCounter() => Send(Command.READ_COUNTER, d => new CounterResult { ABCounter = Int(d, 0), IndexCounter = Short(d, 4) });

        public CommandResult StartABI1() => Command0(Command.START_ABI_1);

        public CommandResult StartABI2() => Command0(Command.START_ABI_2);

        /// <summary>
        /// Asks for count captured points; each arrives in an answer report of its own with the
        /// edge number (int), the reference count (int) and the index direction (sbyte: 1 index
        /// passed moving forward, -1 moving backward, 0 none), and is raised as
        /// TriggeredMeasurementPointsReceived.
        /// </summary>
        public Task<CommandResult> ReadABI(ushort count)
        {
            // The outer lock spans the command and every point; Command0 takes the same lock again
            // on this thread, which Monitor allows.
            return Task.Run(() =>
            {
                lock (_lock)
                {
                    CommandResult result = Command0(Command.READ_ABI, Bytes(count));
                    // A count of 0 sends the command and reads no points; the loop runs only while
                    // the result stays Success.
                    for (int i = 0; i < count && result.Status == ResultStatus.Success; i++)
                    {
                        try
                        {
                            // Each point needs a report confirmed as READ_ABI; if none comes
                            // within the read timeout, or a given stream has none queued,
                            // NoAnswerException is thrown.
                            byte[] answer = ReadAnswer(Command.READ_ABI);
                            // A nonzero point status fails the shared result, yet that point's
                            // event is still raised before the loop checks the status.
                            SetStatus(result, answer[3]);
                            var d = answer.Skip(DATA_OFFSET).ToArray();
                            TriggeredMeasurementPointsReceived?.Invoke(this, new TriggeredMeasurementPointReceivedEventArgs(
                                Tuple.Create(Int(d, 0), Int(d, 4), (sbyte)d[8])));
                        }
                        catch (AssistException ex)
                        {
                            // The result is replaced by one built from the exception, and the loop
                            // continues only while its status is Success.
                            result = new CommandResult(ex);
                        }
                    }
                    return result;
                }
            });
        }

        /// <summary>
        /// Length is truncated to one byte: 300 goes out as 44. Bit 0 of the flags byte is
        /// refEnable and bit 1 is highSpeed.
        /// </summary>
        public CommandResult StartSSIAll(int length, bool refEnable, bool highSpeed) => Command0(Command.START_SSI_ALL, (byte)length, Flags(refEnable, highSpeed));

        public CommandResult StartSSI1(int length, bool refEnable, bool highSpeed) => Command0(Command.START_SSI_1, (byte)length, Flags(refEnable, highSpeed));

        public CommandResult StartSSI2(int length, bool refEnable, bool highSpeed) => Command0(Command.START_SSI_2, (byte)length, Flags(refEnable, highSpeed));

        /// <summary>
        /// Only bit 0 of the flags byte is set, from refEnabled.
        /// </summary>
        public MultiEncoderPositionRefResult ReadSSI1(bool refEnabled) => Send(Command.READ_SSI_1, Positions, Flags(refEnabled));

        public MultiEncoderPositionRefResult ReadSSI2(bool refenabled) => Send(Command.READ_SSI_2, Positions, Flags(refenabled));

        public MultiEncoderPositionRefResult ReadSSIAll(bool refEnabled) => Send(Command.READ_SSI_ALL, Positions, Flags(refEnabled));
        #endregion

        #region Pic product
        /// <summary>Data: hardware type, hardware interface type, firmware type, firmware version.</summary>
        public PicProductFWResult GetPicProductFWVersion() => Send(Command.PIC_FW_VERSION, d => new PicProductFWResult(d[0], d[1], d[2], d[3]));

        /// <summary>A board with no pic module does not execute it: the result is then a Warning.</summary>
        public CommandResult ResetPicProduct()
        {
            // Only NOT_EXECUTED is downgraded to a Warning; any other failure stays Failed.
            CommandResult result = Command0(Command.RESET_PIC);
            if (result.ErrorCode == (int)AssistErrorCodes.NOT_EXECUTED)
                result.Status = ResultStatus.Warning;
            return result;
        }

        public ReadParameterResult ReadPicProductParam(ushort address) => Send(Command.READ_PIC_PARAM, d => Parameter(address, d), Bytes(address));

        public CommandResult WritePicProductParam(ushort address, ushort value) => Command0(Command.WRITE_PIC_PARAM, Bytes(address, value));

        public CommandResult WritePicProductFlash() => Command0(Command.WRITE_PIC_FLASH);

        public SupplyResult PicProductToAppMode() => Supply(Command.PIC_TO_APP_MODE);

        public CommandResult StartPicProductSSI(int length, bool refEnable, bool highSpeed) => Command0(Command.START_PIC_SSI, (byte)length, Flags(refEnable, highSpeed));

        /// <summary>Data: position (int), reference counter (int), control bits (byte).</summary>
        public ReadPicProductResult ReadPicProductSSI(bool referenceEnabled) => Send(Command.READ_PIC_SSI, d => new ReadPicProductResult
        {
            PositionValue = Int(d, 0),
            RefCounterValue = Int(d, 4),
            ControlBits = d[8]
        }, Flags(referenceEnabled));
        #endregion
    }
}
