// Stand-in for the Assist board (a device: the USB HID interface board that powers, programs and
// reads one or two encoder chips, or a pic module with its encoders). It is the Stream that
// HIDCommunication(stream) talks through: Write takes one 65-byte command report, Read hands back
// the answer report(s). Every answer is computed from the board state held here; the chips' OTP
// comes from a memory dump text as InterfaceBoard.OTPMemoryDump writes it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Assist
{
    public class AssistBoard : Stream
    {
        /// <summary>Command bytes, in the order of HIDCommunication.Command.</summary>
        private enum Command : byte
        {
            READ_FIRMWARE = 0x01, SET_CT_MODE, SET_P6_MODE, SET_VDD, READ_POWER, INIT_MODE, CALIBRATE, DAQ,
            READ_ADC, MULTI_READ_ADC, WRITE_PARAM, READ_PARAM, WRITE_LUT, READ_LUT, WRITE_OTP, READ, WRITE,
            VERSION, APPLICATION_MODE, CHECK_2V, CHECK_3V, ELECTRIC_TEST, MEASURE_ELECTRIC_TEST, RESET_SENSOR,
            CHANGE_SENSOR, START_COUNTER_1, START_COUNTER_2, START_COUNTER_1_REF, START_COUNTER_2_REF,
            START_ABI_1, START_ABI_2, READ_ABI, STOP_COUNTER_REF, STOP_COUNTER, READ_COUNTER_32,
            READ_COUNTER_32_REF, READ_COUNTER, CHANGE_Z0_COUNT, TURBO_MODE, START_SSI_ALL, START_SSI_1,
            START_SSI_2, READ_SSI_1, READ_SSI_2, READ_SSI_ALL, PIC_FW_VERSION, RESET_PIC, READ_PIC_PARAM,
            WRITE_PIC_PARAM, WRITE_PIC_FLASH, PIC_TO_APP_MODE, START_PIC_SSI, READ_PIC_SSI, START_REF_COUNTER
        }

        // Raw count scales of the board (the numbers of GlobalDefinitions).
        private const double BOOSTER_MULTI = 0.077921, SUPPLY_V_MULTI = 0.009748, SUPPLY_A_MULTI = 0.09765625, VDD_MULTI = 0.03125;
        private const int REPORT_LENGTH = 65;
        private const byte NOT_EXECUTED = 0xF9;
        private const int ADDR_CHIPVERSION = 0x7A, ADDR_PACKAGE_MSB = 0x7C, ADDR_PACKAGE_LSB = 0x7D, ADDR_TYPE = 0x7E, ADDR_OTP_START = 0x200;

        /// <summary>One encoder chip: byte space (registers below 0x200, OTP 0x200-0x3FF), RAM parameters, RAM LUT.</summary>
        private class Chip
        {
            public readonly byte[] Memory = Enumerable.Repeat((byte)0xFF, 0x400).ToArray();
            public readonly byte[] Params = Enumerable.Repeat((byte)0xFF, 0x100).ToArray();
            public readonly ushort[] Lut = new ushort[0x100];
        }

        private readonly List<Chip> _chips = new List<Chip>();
        private readonly ushort[] _picDraft = new ushort[512];
        private readonly ushort[] _picFlash = new ushort[512];
        private readonly Queue<byte[]> _answers = new Queue<byte[]>();
        private int _selected;
        private double _vdd = 5; // on start the encoder is supplied at 5 V, as InterfaceBoard assumes
        private bool _application;
        private bool _turbo;
        private bool _z0Reset;
        private double _position;
        private double _start;

        /// <summary>
        /// A board carrying the chips of memoryDump (one "Encoder n" section per chip, as OTPMemoryDump writes
        /// it; a pic module's "PicProduct Flash ..." sections load its RAM parameters, RAM LUT and flash
        /// parameters). Each chip gets the identity registers chip version, package and its type (one type per chip).
        /// </summary>
        public AssistBoard(string memoryDump, byte chipVersion, ushort package, params byte[] types)
        {
            Action<int, int> store = null;
            foreach (string line in memoryDump.Split('\n').Select(l => l.Trim()))
            {
                string[] columns = line.Split('\t');
                if (line.StartsWith("Encoder "))
                {
                    Chip chip = new Chip();
                    _chips.Add(chip);
                    store = (address, value) => chip.Memory[address] = (byte)value;
                }
                else if (line.StartsWith("PicProduct Flash SecondChoice ENC"))
                {
                    Chip chip = _chips[int.Parse(line.Substring(33)) - 1];
                    store = (address, value) => chip.Params[address] = (byte)value;
                }
                else if (line.StartsWith("PicProduct Flash LUT ENC"))
                {
                    Chip chip = _chips[int.Parse(line.Substring(24)) - 1];
                    store = (address, value) => chip.Lut[address - 0x100] = (ushort)value;
                }
                else if (line.StartsWith("PicProduct Flash Parameters"))
                    store = (address, value) => _picFlash[address] = _picDraft[address] = (ushort)value;
                else if (columns.Length == 2 && columns[0].StartsWith("0x"))
                    store(Convert.ToInt32(columns[0], 16), Convert.ToInt32(columns[1], 16));
            }
            if (types.Length != _chips.Count)
                throw new ArgumentException($"{_chips.Count} encoders in the dump but {types.Length} types given");
            for (int i = 0; i < _chips.Count; i++)
            {
                _chips[i].Memory[ADDR_CHIPVERSION] = chipVersion;
                _chips[i].Memory[ADDR_PACKAGE_MSB] = (byte)(package >> 8);
                _chips[i].Memory[ADDR_PACKAGE_LSB] = (byte)package;
                _chips[i].Memory[ADDR_TYPE] = types[i];
            }
        }

        public string Firmware { get; set; } = "v_5.4.5";
        public double BoosterVoltage { get; set; } = 8.2;
        public ushort Version { get; set; } = 0x800;
        /// <summary>Lowest supply (V) at which the encoder powers up and draws Current (mA), in application mode ApplicationCurrent.</summary>
        public double MinVoltage { get; set; } = 4.5;
        public double Current { get; set; } = 12;
        public double ApplicationCurrent { get; set; } = 15;
        /// <summary>Status byte answered to INIT_MODE (0xFB current error, 0xFE no sensor); 0 executes it.</summary>
        public byte InitError { get; set; }
        /// <summary>Status byte answered to CALIBRATE (the encoder then stays in CT mode); 0 executes it.</summary>
        public byte CalibrationError { get; set; }
        /// <summary>Hardware type, interface type, firmware type, firmware version of the pic module; null: no pic module.</summary>
        public byte[] PicCode { get; set; }
        /// <summary>Motion in periods of the lead track per measurement read (an ABI capture moves one count an edge, |Speed| periods per 10 ms).</summary>
        public double Speed { get; set; } = 0.01;
        public int CountsPerPeriod { get; set; } = 1024;
        public int ReferenceCountsPerPeriod { get; set; } = 4000;
        /// <summary>The reference counter's count when the counters start.</summary>
        public int ReferenceStart { get; set; }
        /// <summary>Edges the encoder makes in an ABI capture before it stops: the capture gets no points after them.</summary>
        public int EdgesBeforeStop { get; set; } = int.MaxValue;
        /// <summary>Lead periods covered by the 23-bit position of a pic SSI frame.</summary>
        public int PicPeriods { get; set; } = 16;

        #region Motion model
        /// <summary>
        /// Non-linearity of the encoder: its reading y (in lead-track periods) is ahead of the reference by
        /// e(y) = ErrorAmplitude (periods) · sin(2π(y / ErrorCycle + ErrorPhase)), a harmonic error of the reading's
        /// phase; ErrorCycle lead periods long (1, or the lead periods of a revolution for an eccentricity).
        /// </summary>
        public double ErrorAmplitude { get; set; }
        public double ErrorPhase { get; set; }
        public double ErrorCycle { get; set; } = 1;

        /// <summary>
        /// The track a chip reads when it is not the lead track: Ratio of its periods to the lead's, its reading
        /// (periods) Offset at reference 0, and its own harmonic error ErrorAmplitude · sin(2π(y + ErrorPhase)) of its reading y.
        /// </summary>
        public class Track
        {
            public double Ratio { get; set; } = 1;
            public double Offset { get; set; }
            public double ErrorAmplitude { get; set; }
            public double ErrorPhase { get; set; }
        }

        /// <summary>By chip index, the chips that read another track; every other chip reads the lead track.</summary>
        public Dictionary<int, Track> Tracks { get; } = new Dictionary<int, Track>();

        /// <summary>The one place the position moves: the encoder's reading in lead-track periods.</summary>
        private void Advance(double step) => _position += step;

        /// <summary>The true (reference) position at the encoder reading y.</summary>
        private double True(double y) => y - ErrorAmplitude * Math.Sin(2 * Math.PI * (y / ErrorCycle + ErrorPhase));

        /// <summary>A chip's reading in periods of its track: y with y - e(y) = Ratio · True(position) + Offset (by iteration).</summary>
        private double Reading(int chip)
        {
            if (!Tracks.TryGetValue(chip, out Track track))
                return _position;
            double x = track.Ratio * True(_position) + track.Offset, y = x;
            for (int i = 0; i < 30; i++)
                y = x + track.ErrorAmplitude * Math.Sin(2 * Math.PI * (y + track.ErrorPhase));
            return y;
        }

        private int Reference => ReferenceStart + (int)Math.Round((True(_position) - True(_start)) * ReferenceCountsPerPeriod);

        private short ReferenceIndexes => (short)(Math.Floor(True(_position)) - Math.Floor(True(_start)));

        /// <summary>16-bit phase within the period (of a chip's track).</summary>
        private int Phase => PhaseOf(0);
        private int PhaseOf(int chip) => (int)((Reading(chip) - Math.Floor(Reading(chip))) * 65536);

        /// <summary>AB counts since the start, or since the last index passed when reset upon index is on; indexes passed.</summary>
        private byte[] Counter()
        {
            double y = _position, y0 = _start;
            int indexes = (int)(Math.Floor(y) - Math.Floor(y0));
            int counts = (int)Math.Floor(y * CountsPerPeriod) - (int)Math.Floor(y0 * CountsPerPeriod);
            if (_z0Reset && indexes != 0)
                counts = (int)Math.Floor(y * CountsPerPeriod) - (int)(Math.Floor(y) + (indexes < 0 ? 1 : 0)) * CountsPerPeriod;
            return Cat(Int(counts), Word(indexes));
        }

        /// <summary>Count, that many 16-bit phases, reference counter, reference indexes.</summary>
        private byte[] Positions(int count) =>
            Cat(new[] { (byte)count }, Cat(Enumerable.Range(0, count).Select(chip => Int(PhaseOf(chip))).ToArray()), Int(Reference), Word(ReferenceIndexes));

        /// <summary>Pic SSI frame: 23-bit position, reference counter, control bits nE nW (set: no error, no warning) and the inverted CRC.</summary>
        private byte[] PicFrame()
        {
            double turns = _position / PicPeriods;
            int position = (int)((turns - Math.Floor(turns)) * 0x800000) & 0x7FFFFF;
            long message = (1L << 24 | (long)position << 1 | 1) << 6;
            for (int bit = 30; bit >= 6; bit--)
                if ((message >> bit & 1) != 0)
                    message ^= 0x43L << (bit - 6);
            return Cat(Int(position), Int(Reference), new[] { (byte)(0xC0 | (message & 0x3F) ^ 0x3F) });
        }

        private int _edge, _edges;
        private bool _atIndex;

        /// <summary>
        /// The next point of an ABI capture, on the next edge as the encoder moves |Speed| periods per 10 ms: edge number,
        /// reference count, index direction (1 on the edge at the index, -1 on the edge after it when moving backward).
        /// </summary>
        private void AbiPoint()
        {
            if (_edge % Math.Max(1, (int)(Math.Abs(Speed) * CountsPerPeriod)) == 0)
                Thread.Sleep(10);
            bool afterIndex = _atIndex;
            double before = Math.Floor(_position);
            Advance(Math.Sign(Speed) / (double)CountsPerPeriod);
            _atIndex = Math.Floor(_position) != before;
            Answer(Command.READ_ABI, Int(_edge++), Int(Reference), new[] { (byte)(sbyte)(_atIndex ? 1 : afterIndex && Speed < 0 ? -1 : 0) });
        }
        #endregion

        private byte[] Supply(double voltage)
        {
            double current = voltage < MinVoltage ? 0 : _application ? ApplicationCurrent : Current;
            return Cat(Word((int)Math.Round(voltage / SUPPLY_V_MULTI)), Word((int)Math.Round(current / SUPPLY_A_MULTI)), new[] { (byte)(PicCode != null ? 2 : 0) });
        }

        private void Execute(Command command, byte[] payload)
        {
            int address = payload[0] << 8 | payload[1];
            int value = payload[2] << 8 | payload[3];
            Chip chip = _chips[_selected];
            bool ok = true;
            switch (command)
            {
                case Command.READ_FIRMWARE:
                    Answer(command, Word((int)Math.Round(BoosterVoltage / BOOSTER_MULTI)), Encoding.ASCII.GetBytes(Firmware));
                    break;
                case Command.VERSION:
                    Answer(command, Word(Version));
                    break;
                case Command.SET_VDD:
                    _vdd = address * VDD_MULTI;
                    _application = false;
                    Answer(command, Supply(_vdd));
                    break;
                case Command.INIT_MODE:
                    byte flags = (byte)((_chips.Count == 1 ? 1 : 0) | (_turbo ? 2 : 0) | (PicCode != null ? 4 : 0));
                    Answer(command, InitError, Supply(_vdd), new[] { flags });
                    break;
                case Command.CALIBRATE:
                case Command.APPLICATION_MODE:
                case Command.PIC_TO_APP_MODE:
                    byte error = command == Command.CALIBRATE ? CalibrationError : (byte)0;
                    _application = error == 0;
                    Answer(command, error, Supply(_vdd));
                    break;
                case Command.SET_CT_MODE:
                case Command.SET_P6_MODE:
                case Command.ELECTRIC_TEST:
                    _application = false;
                    Answer(command, Supply(_vdd));
                    break;
                case Command.READ_POWER:
                    Answer(command, Supply(_vdd));
                    break;
                case Command.CHECK_2V:
                    Answer(command, Supply(2));
                    break;
                case Command.CHECK_3V:
                    Answer(command, Supply(3));
                    break;
                case Command.RESET_SENSOR:
                    _vdd = 0;
                    _application = false;
                    Answer(command);
                    break;
                case Command.RESET_PIC:
                    if (ok = PicCode != null)
                    {
                        _vdd = 0;
                        _application = false;
                        _picFlash.CopyTo(_picDraft, 0);
                        Answer(command);
                    }
                    break;
                case Command.CHANGE_SENSOR:
                    _selected = (_selected + 1) % _chips.Count;
                    Answer(command, new[] { (byte)_selected });
                    break;
                case Command.CHANGE_Z0_COUNT:
                    _z0Reset = !_z0Reset;
                    Answer(command, new[] { (byte)(_z0Reset ? 1 : 0) });
                    break;
                case Command.TURBO_MODE:
                    _turbo = true;
                    Answer(command);
                    break;
                case Command.MEASURE_ELECTRIC_TEST:
                    // Pin frequencies (Hz) of A, B, I per chip, at one read a millisecond.
                    double f = Math.Abs(Speed) * 1000;
                    int[] pins = { (int)(f * CountsPerPeriod / 4), (int)(f * CountsPerPeriod / 4), (int)f };
                    Answer(command, Cat(pins.Select(Int).ToArray()), Cat(pins.Select(p => Int(_chips.Count > 1 ? p : 0)).ToArray()));
                    break;
                case Command.WRITE_PARAM:
                    chip.Params[address & 0xFF] = (byte)value;
                    Answer(command);
                    break;
                case Command.READ_PARAM:
                    Answer(command, Word(chip.Params[address & 0xFF]));
                    break;
                case Command.WRITE_LUT:
                    if (ok = address >= 0x100 && address < 0x200)
                    {
                        chip.Lut[address - 0x100] = (ushort)(value & 0xFFF);
                        Answer(command);
                    }
                    break;
                case Command.READ_LUT:
                    if (ok = address >= 0x100 && address < 0x200)
                        Answer(command, Word(chip.Lut[address - 0x100]));
                    break;
                case Command.WRITE_OTP:
                    // An OTP byte is burned once: only an unburned 0xFF byte takes a value.
                    if (ok = address >= ADDR_OTP_START && address < 0x400 && chip.Memory[address] == 0xFF)
                    {
                        chip.Memory[address] = (byte)value;
                        Answer(command);
                    }
                    break;
                case Command.READ:
                    if (ok = address < 0x400)
                        Answer(command, Word(chip.Memory[address]));
                    break;
                case Command.WRITE:
                    if (ok = address < ADDR_OTP_START)
                    {
                        chip.Memory[address] = (byte)value;
                        Answer(command);
                    }
                    break;
                case Command.START_COUNTER_1:
                case Command.START_COUNTER_2:
                case Command.START_COUNTER_1_REF:
                case Command.START_COUNTER_2_REF:
                case Command.START_ABI_1:
                case Command.START_ABI_2:
                case Command.START_SSI_ALL:
                case Command.START_SSI_1:
                case Command.START_SSI_2:
                case Command.START_PIC_SSI:
                case Command.START_REF_COUNTER:
                    _start = _position;
                    Answer(command);
                    break;
                case Command.READ_ADC:
                    Advance(Speed);
                    Answer(command, Int(Phase));
                    break;
                case Command.MULTI_READ_ADC:
                    Advance(Speed);
                    Answer(command, Positions(payload[0]));
                    break;
                case Command.READ_COUNTER_32:
                case Command.READ_COUNTER:
                    Advance(Speed);
                    Answer(command, Counter());
                    break;
                case Command.READ_COUNTER_32_REF:
                    Advance(Speed);
                    Answer(command, Counter(), Int(Reference), Word(ReferenceIndexes));
                    break;
                case Command.READ_SSI_1:
                case Command.READ_SSI_2:
                    Advance(Speed);
                    Answer(command, Positions(1));
                    break;
                case Command.READ_SSI_ALL:
                    Advance(Speed);
                    Answer(command, Positions(_chips.Count));
                    break;
                case Command.READ_PIC_SSI:
                    Advance(Speed);
                    Answer(command, PicFrame());
                    break;
                case Command.READ_ABI:
                    // The confirmation; the points follow one report each as the encoder moves (AbiPoint).
                    Answer(command);
                    _edge = 0;
                    _edges = Math.Min(address, EdgesBeforeStop);
                    break;
                case Command.PIC_FW_VERSION:
                    if (ok = PicCode != null)
                        Answer(command, PicCode);
                    break;
                case Command.READ_PIC_PARAM:
                    if (ok = PicCode != null && address < 512)
                        Answer(command, Word(_picDraft[address]));
                    break;
                case Command.WRITE_PIC_PARAM:
                    if (ok = PicCode != null && address < 512)
                    {
                        _picDraft[address] = (ushort)value;
                        Answer(command);
                    }
                    break;
                case Command.WRITE_PIC_FLASH:
                    if (ok = PicCode != null)
                    {
                        _picDraft.CopyTo(_picFlash, 0);
                        Answer(command);
                    }
                    break;
                default:
                    Answer(command);
                    break;
            }
            if (!ok)
                Answer(command, NOT_EXECUTED);
        }

        private void Answer(Command command, params byte[][] data) => Answer(command, 0, data);

        private void Answer(Command command, byte status, params byte[][] data)
        {
            byte[] report = new byte[REPORT_LENGTH];
            report[1] = 0xA5;
            report[2] = (byte)command;
            report[3] = status;
            Cat(data).CopyTo(report, 4);
            _answers.Enqueue(report);
        }

        private static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
        private static byte[] Word(int value) => new[] { (byte)(value >> 8), (byte)value };
        private static byte[] Int(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };

        #region Stream
        public override void Write(byte[] buffer, int offset, int count) =>
            Execute((Command)buffer[offset + 1], buffer.Skip(offset + 2).Take(count - 2).Concat(new byte[4]).ToArray());

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_answers.Count == 0 && _edge < _edges)
                AbiPoint();
            if (_answers.Count == 0)
                return 0;
            byte[] answer = _answers.Dequeue();
            int length = Math.Min(count, answer.Length);
            Array.Copy(answer, 0, buffer, offset, length);
            return length;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        #endregion
    }
}
