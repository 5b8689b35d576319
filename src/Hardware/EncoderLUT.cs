/*
 * Models a 256-entry encoder lookup table and moves it between three forms: the packed byte array
 * used for one-time-programmable memory, text files or strings with one value per line, and other
 * table instances. Imports replace entries in place in the one array that Entries and the
 * enumerator also expose. The option tag travels with the table in copies and equality checks, and
 * the hash sums raw hex values.
 */
using Quanorix.API.Communication;
using Quanorix.API.Definitions;
using csem.Serialization.ParameterNodes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;

namespace Quanorix.API.Hardware
{
    [ParameterNode(true, true, ParameterNode.Version.V2)]
    public class EncoderLUT : EncoderConfigurationBase, IEnumerable
    {
        /// <summary>
        /// Every conversion below assumes exactly this many entries. Text imports demand LENGTH + 2
        /// lines, and the packed form holds LENGTH / 2 groups of three bytes.
        /// </summary>
        public const int LENGTH = 256;
        private LUTEntry[] _entries;
        private Product.LUTOption _lutOption;

        [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
        public Product.LUTOption LUTOption
        {
            get { return _lutOption; }
            set { ChangeProperty(ref _lutOption, value, "LUTOption"); }
        }

        [ParameterNodeProperty()]
        public LUTEntry[] Entries
        {
            get { return _entries; }
            private set { ChangeProperty(ref _entries, value, "Entries"); }
        }

        public bool LutSaturatedAtLinearization { get; set; }

        /// <summary>
        /// Leaves the entry array null, so imports and conversions on such an instance throw until
        /// the array is set.
        /// </summary>
        private EncoderLUT() { }
        public EncoderLUT(ConfigurationLocation loc) : base(loc)
        {
            // Each slot gets its index as address and 4095 as the second constructor argument, the
            // same slot that the copy and the OTP import fill with the hex value.
            _entries = new LUTEntry[LENGTH];
            for (ushort i = 0; i < LENGTH; i++)
            {
                _entries[i] = new LUTEntry(i,4095);
            }
            LUTOption = Product.LUTOption.Zero;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Walks the live array rather than a copy.
        /// </summary>
        public EncoderLUTEnum GetEnumerator()
        {
            return new EncoderLUTEnum(_entries);
        }

        /// <summary>
        /// Packs each pair of 12-bit values into three bytes: both low bytes first, then one byte
        /// holding the second value's top nibble high and the first value's top nibble low. For
        /// example, 0xABC and 0x123 become 0xBC, 0x23, 0x1A. Bits above 12 are dropped, and the 128
        /// groups fill 384 bytes.
        /// </summary>
        public byte[] ToOTPDataArray()
        {
            byte[] array = new byte[HIDCommunication.ADDR_OTP_LUT_LENGTH];
            for (int i = 0; i < LENGTH/2; i++)
            {
                ushort hexValue1 = _entries[2 * i].HexValue;
                ushort hexValue2 = _entries[2 * i + 1].HexValue;

                array[3 * i] = (byte)(hexValue1 & 0xFF);
                array[3 * i + 1] = (byte)(hexValue2 & 0xFF);
                array[3 * i + 2] = (byte)((((hexValue2 >> 8) & 0x0F) << 4) | ((hexValue1 >> 8) & 0x0F));
            }

            return array;
        }

        /// <summary>
        /// Reverses the packing. The third byte's low nibble becomes bits 8 to 11 of the even entry
        /// and its high nibble those of the odd entry, so 0xBC, 0x23, 0x1A give back 0xABC and
        /// 0x123. The data must hold at least 384 bytes, and entries are replaced directly without
        /// a change notice.
        /// </summary>
        public void FromOTPDataArray(byte[] data)
        {
            for (int i = 0; i < LENGTH / 2; i++)
            {
                ushort hexValue1 = (ushort)(((data[3 * i + 2] << 8) & 0x0F00) | data[3 * i]);
                ushort hexValue2 = (ushort)(((data[3 * i + 2] << 4) & 0x0F00) | data[3 * i + 1]);

                _entries[2 * i] = new LUTEntry((ushort)(2 * i), hexValue1);
                _entries[2 * i + 1] = new LUTEntry((ushort)(2 * i +1), hexValue2);
            }

        }

        public override void CopyFrom(EncoderConfigurationBase src)
        {
            // A source that is not a lookup table is ignored without error.
            EncoderLUT lut = src as Hardware.EncoderLUT;
            if(lut != null)
            {
                // A null option on the source keeps this table's current option.
                if (lut.LUTOption != null)
                    this.LUTOption = lut.LUTOption;
                // The entries are copied, so later edits or loads of either table leave the other
                // unchanged.
                this.Entries = Array.ConvertAll(lut.Entries, e => new LUTEntry(e.Address, e.HexValue));
                RaisePropertyChanged("LUTOption");
                RaisePropertyChanged("Entries");
            }
        }

        public override bool Equals(object obj)
        {
            EncoderLUT lut = obj as EncoderLUT;
            if(lut != null)
            {
                if ((Product.ConfigurationOption)lut.LUTOption != (Product.ConfigurationOption)LUTOption)
                    return false;
                // Entries are compared by Angle, and the first mismatch ends the check.
                for(int i=0;i<lut.Entries.Length;i++)
                {
                    if (lut.Entries[i].Angle != this.Entries[i].Angle)
                        return false;
                }
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Adds the option's hash, or 0 when it is null, and every entry's HexValue. For a
            // fresh table that is 256 * 4095 = 1,048,320 plus the option's hash. Sums past int
            // range wrap in the default unchecked context.
            int value = 0;
            value += LUTOption?.GetHashCode() ?? 0;
            foreach (LUTEntry e in Entries)
            {
                value += e.HexValue;
            }
            return value;
        }

        public override void SetConfig(ParameterNode node)
        {
        }

        public override ParameterNode GetConfig()
        {
            return null;
        }

        public void FromTXT(string filename)
        {
            // The first line of the file is skipped, the second names the format and the rest give
            // the 256 values, so exactly 258 lines are required.
            LutFileType type = LutFileType.Angle;
            string[] allLines = File.ReadAllLines(filename);
            if ((allLines.Length - 2) != _entries.Length)
                throw new Exception("Invalid line count for LUT text file.");

            // The format word is matched case-insensitively in the order deg, dec, hex, so a
            // header containing both deg and hex counts as angles.
            if (allLines[1].ToLower().Contains("deg"))
                type = LutFileType.Angle;
            else if (allLines[1].ToLower().Contains("dec"))
                type = LutFileType.Decimal;
            else if (allLines[1].ToLower().Contains("hex"))
                type = LutFileType.Hexadecimal;
            else
                throw new Exception("Invalid LUT file definition: " + allLines[1] + " is unknown.");
            switch (type)
            {
                case LutFileType.Angle:
                    // Angles accept any number style with the invariant culture, so a dot is the
                    // decimal separator. A bad line throws with its 1-based position, after
                    // earlier entries were already overwritten.
                    for (int i = 2; i < allLines.Length; i++)
                    {
                        float angle;
                        if (float.TryParse(allLines[i], NumberStyles.Any, CultureInfo.InvariantCulture, out angle))
                        {
                            _entries[i - 2] = new LUTEntry((ushort)(i - 2), 0);
                            _entries[i - 2].Angle = angle;
                        }
                        else
                            throw new Exception(string.Format("LUT angle format detected. Line {0}: could not parse string {1} to float. Check file format.", i + 1, allLines[i]));
                    }
                    break;
                case LutFileType.Decimal:
                    for (int i = 2; i < allLines.Length; i++)
                    {
                        short dec;
                        if (short.TryParse(allLines[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out dec))
                        {
                            _entries[i - 2] = new LUTEntry((ushort)(i - 2), 0);
                            _entries[i - 2].DecValue = dec;
                        }
                        else
                            throw new Exception(string.Format("LUT decimal format detected. Line {0}: could not parse string {1} to short integer. Check file format.", i + 1, allLines[i]));
                    }
                    break;
                case LutFileType.Hexadecimal:
                    for (int i = 2; i < allLines.Length; i++)
                    {
                        ushort hex;
                        // The trimmed-length check lets through at most three hex digits, keeping
                        // values within 0x000 to 0xFFF. HexNumber allows surrounding spaces but no
                        // 0x prefix.
                        if (allLines[i].Trim().Length < 4 && ushort.TryParse(allLines[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hex))
                        {
                            _entries[i - 2] = new LUTEntry((ushort)(i - 2),0);
                            _entries[i - 2].HexValue = hex;
                        }
                        else
                            throw new Exception(string.Format("LUT hexadecimal format detected. Line {0}: could not parse string {1} to ushort integer between 0x000 and 0xFFF. Check file format.", i + 1, allLines[i]));
                    }
                    break;
                default: break;
            }
        }

        /// <summary>
        /// Accepts only angle values and does not read the format line; the first two lines are
        /// skipped. A null or empty string leaves the table unchanged.
        /// </summary>
        public void FromString(string lut)
        {
            if(!string.IsNullOrEmpty(lut))
            {
                // Splitting on newline alone leaves a carriage return on each line, which float
                // parsing accepts as trailing white space. A trailing newline, however, adds an
                // empty line and fails the count check.
                string[] allLines = lut.Split('\n');

                if ((allLines.Length - 2) != _entries.Length)
                    throw new Exception("Invalid line count for LUT text file.");

                for (int i = 2; i < allLines.Length; i++)
                {
                    float angle;
                    if (float.TryParse(allLines[i], NumberStyles.Any, CultureInfo.InvariantCulture, out angle))
                    {
                        _entries[i - 2] = new LUTEntry((ushort)(i - 2), 0);
                        _entries[i - 2].Angle = angle;
                    }
                    else
                        throw new Exception("Could not parse string " + allLines[i] + " to float. Check file format.");
                }
            }
        }
    }

    /// <summary>
    /// Minimal enumerator over the array it receives, with the position starting before the first
    /// element.
    /// </summary>
    public class EncoderLUTEnum : IEnumerator
    {
        public LUTEntry[] _entries;
        int _position = -1;
        public EncoderLUTEnum(LUTEntry[] list)
        {
            _entries = list;
        }

        public bool MoveNext()
        {
            _position++;
            return (_position < _entries.Length);
        }

        public void Reset()
        {
            _position = -1;
        }

        object IEnumerator.Current
        {
            get
            {
                return Current;
            }
        }

        public LUTEntry Current
        {
            get
            {
                // Reading Current before MoveNext, or past the end, turns the index error into
                // InvalidOperationException.
                try
                {
                    return _entries[_position];
                }
                catch (IndexOutOfRangeException)
                {
                    throw new InvalidOperationException();
                }
            }
        }
    }
}
