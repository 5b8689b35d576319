/*
 * Reads a tab-separated product file into a Product with one Chip per declared chip, tracking
 * progress in State. The file runs PRODUCT name, VERSION, CHIP count, then configuration blocks
 * whose lines hold one hex code per chip. CONST lines follow and are stored per chip by
 * addConstant, then MAPPING geometry read by processMapping up to a TARGETS line, and finally
 * target names looked up in the database. ConfigState remembers the latest CONFIG header so the
 * option lines after it are filed under that block. The end of the stream returns whatever was
 * built, without checking that every section appeared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Quanorix.API.Database;
using Quanorix.API.Definitions;
using Quanorix.API.Product;

namespace Quanorix.API.FileImport
{
    public class ProductFileReader : FileReader<Product.Product>
    {
        #region stateEnum
        /// <summary>
        /// Each member names the last section boundary passed. CONFIG_OK means the first CONST line
        /// was read, and MAPPING_OK means the TARGETS line was read.
        /// </summary>
        public enum StatesEnum
        {
            STARTING,
            PRODUCT_NAME_OK,
            VERSION_OK,
            CHIP_COUNT_OK,
            CONFIG_OK,
            CONST_OK,
            MAPPING_OK,
            TARGETS_OK,
        }
        #endregion

        private Product.Product _product;
        /// <summary>
        /// Starts at STARTING and is never reset, so one instance reads one file.
        /// </summary>
        public StatesEnum State { get; private set; }
        /// <summary>
        /// Starts at the enum's default value, which is the block used for option lines that come
        /// before any CONFIG header.
        /// </summary>
        public ConfigurationEnum ConfigState { get; private set; }
        protected override Product.Product fromStreamReader(StreamReader reader, int chipid)
        {
            while (!reader.EndOfStream)
            {
                var line = reader.ReadLine();
                var d = line.Split('\t');

                if (d.Length == 0 || d[0] == String.Empty)
                {
                    continue;
                }
                switch (State)
                {
                    case StatesEnum.STARTING:
                        if (d[0] != "PRODUCT")
                        {
                            throw new FileReaderException("Product file should start with PRODUCT name");
                        }
                        if (d.Length == 2)
                        {
                            // Mapping is created here so processMapping can set its fields
                            // directly.
                            _product = new Product.Product()
                            {
                                Mapping = new PanelMapping(),
                                Name = d[1],
                            };
                            State = StatesEnum.PRODUCT_NAME_OK;
                        }
                        else
                        {
                            throw new FileReaderException("PRODUCT should be followed by ONE name in ONE column.");
                        }
                        continue;
                    case StatesEnum.PRODUCT_NAME_OK:
                        if (d[0] != "VERSION")
                        {
                            throw new FileReaderException("Product name should be followed by chip VERSION (e.g V3C).");
                        }
                        if (d.Length == 2)
                        {
                            ChipVersion chipversion;
                            // Enum.TryParse is case-sensitive and also accepts numeric text, so a
                            // number parses even when it names no declared version.
                            if (Enum.TryParse(d[1], out chipversion))
                            {
                                _product.ChipVersion = chipversion;
                            }
                            else
                            {
                                throw new FileReaderException("Could not parse VERSION to valid enum value.");
                            }
                            State = StatesEnum.VERSION_OK;
                        }
                        else
                        {
                            throw new FileReaderException("VERSION should be followed by ONE version in ONE column.");
                        }
                        continue;
                    case StatesEnum.VERSION_OK:
                        if (d[0] != "CHIP")
                        {
                            throw new FileReaderException("PRODUCT name should be followed by no. of chips.");
                        }
                        int noOfChips;
                        // A CHIP line with no value column fails like one whose value does not
                        // parse.
                        if (d.Length < 2 || !Int32.TryParse(d[1], out noOfChips))
                        {
                            throw new FileReaderException("CHIP number could not be parsed.");
                        }
                        _product.NumberOfChips = noOfChips;
                        // Chips are numbered 0 to NumberOfChips - 1. A zero or negative count adds
                        // none, and the later per-chip loops then do nothing.
                        for (var i = 0; i < _product.NumberOfChips; i++)
                        {
                            _product.Chips.Add(new Chip(_product, i));

                        }
                        State = StatesEnum.CHIP_COUNT_OK;
                        continue;
                    case StatesEnum.CHIP_COUNT_OK:
                        if (d[0] == "CONFIG")
                        {
                            // The line must have a second column. If the name does not parse,
                            // TryParse sets configState to the enum default, so an unknown block
                            // name files its options under that member instead of failing.
                            var configState = ConfigurationEnum.A;
                            Enum.TryParse(d[1], out configState);
                            ConfigState = configState;
                            // Each chip gets an empty list for the block, and a block seen a
                            // second time keeps its earlier options.
                            foreach (var chip in _product.Chips)
                            {
                                if (!chip.ConfigurationOptions.ContainsKey(configState))
                                    chip.ConfigurationOptions[configState] = new List<ConfigurationOption>();
                            }
                        }
                        else if (d[0] == "CONST")
                        {
                            // The first CONST line both ends the configuration section and is
                            // itself stored.
                            State = StatesEnum.CONFIG_OK;
                            addConstant(d);
                        }
                        else if (d.Length >= 1 + _product.NumberOfChips)
                        {
                            // With N chips, an option line holds one hex code per chip in columns
                            // 0 to N-1, the zero index in column N, an optional description in N+1
                            // and option-specific extras after that. Example with two chips:
                            // "0x03\t0x05\t1\tFast" gives chip 0 code 3 and chip 1 code 5, both
                            // with zero index 1 and description Fast.
                            for (var i = 0; i < _product.NumberOfChips; i++)
                            {
                                byte value, zeroIndex;
                                // The first two characters are dropped unchecked, so each code
                                // needs a two-character prefix such as 0x. The zero index, by
                                // contrast, is plain decimal.
                                if (Byte.TryParse(d[i].Remove(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value) && Byte.TryParse(d[_product.NumberOfChips], NumberStyles.Integer, CultureInfo.InvariantCulture, out zeroIndex))
                                {
                                    ConfigurationOption option = null;
                                    switch (ConfigState)
                                    {
                                        case ConfigurationEnum.A:
                                            option = new OrientationOption(value, zeroIndex);
                                            break;
                                        // Speed type comes from column N+2 and maximum speed from
                                        // N+3, read only when column N+3 exists, and a failed
                                        // parse leaves 0. Otherwise the Assist program uses speed
                                        // type 16 with speed 0, while other programs keep both at
                                        // 0.
                                        case ConfigurationEnum.BB:
                                            double maxSpeed = 0;
                                            byte speedType = 0;
                                            if (d.Length > _product.NumberOfChips + 3)
                                            {
                                                Double.TryParse(d[_product.NumberOfChips + 3], NumberStyles.Float, CultureInfo.InvariantCulture, out maxSpeed);
                                                Byte.TryParse(d[_product.NumberOfChips + 2], NumberStyles.Any, CultureInfo.InvariantCulture, out speedType);
                                            }
                                            else  if (GlobalDefinitions.IsAssist)
                                            {
                                                if (d.Length > _product.NumberOfChips)
                                                {
                                                    maxSpeed = 0;
                                                    speedType = 16;
                                                }
                                            }
                                            option = new MaxSpeedOption(value, zeroIndex, maxSpeed, speedType);
                                            break;
                                        case ConfigurationEnum.CC:
                                            byte incRes = 0;
                                            // An optional increment resolution comes from column
                                            // N+2, and a missing or unparsable one leaves 0. The
                                            // chip version passed here is already set, because
                                            // VERSION precedes this state.
                                            if (d.Length > _product.NumberOfChips + 2)
                                            {
                                                Byte.TryParse(d[_product.NumberOfChips + 2], NumberStyles.Any, CultureInfo.InvariantCulture, out incRes);
                                            }
                                            option = new ResolutionOption(value, zeroIndex, incRes, _product.ChipVersion);
                                            break;
                                        case ConfigurationEnum.D:
                                            option = new LUTOption(value, zeroIndex);
                                            break;
                                        case ConfigurationEnum.E:
                                            option = new VoltageOption(value, zeroIndex);
                                            break;
                                        default:
                                            break;
                                    }

                                    if (d.Length > _product.NumberOfChips + 1)//Optional description
                                    {
                                        //if there is a description
                                        option.Description = d[_product.NumberOfChips + 1];
                                    }
                                    // Each chip receives its own option object, built from its own
                                    // code column, in the list of the current ConfigState.
                                    _product.Chips[i].ConfigurationOptions[ConfigState].Add(option);
                                }
                                else
                                {
                                    throw new FileReaderException("Could not parse configuration code value to byte. Should be in hex format. Product: " + _product.Name + ", byte: " + d[i]);
                                }
                            }
                        }
                        // Lines other than CONFIG and CONST that have fewer than N + 1 columns are
                        // skipped without error.
                        continue;
                    case StatesEnum.CONFIG_OK:
                        if (d[0] == "CONST")
                        {
                            addConstant(d);
                        }
                        else if (d[0] == "MAPPING")
                        {
                            State = StatesEnum.CONST_OK;
                        }
                        else
                        {
                            throw new FileReaderException("CONSTants should be followed by MAPPING definition");
                        }
                        continue;
                    case StatesEnum.CONST_OK:
                        // Every line in this state goes to processMapping, which moves State to
                        // MAPPING_OK on TARGETS.
                        processMapping(d);
                        continue;
                    case StatesEnum.MAPPING_OK:
                        // A line may list several comma-separated names, and names for which the
                        // database lookup returns null are skipped. All remaining lines up to the
                        // end of the stream are read as targets.
                        foreach (var targetName in d[0].Split(','))
                        {
                            var target = Product.Target.FromDatabase(targetName.Trim());
                            if (target != null)
                            {
                                _product.Targets.Add(target);
                            }
                        }
                        break;
                }

            }
            return _product;
        }

        /// <summary>
        /// Expects CONST, a constant name, then one 0x-prefixed hex UInt16 per chip, so exactly N +
        /// 2 columns. Example with one chip: "CONST\tFREQUENCY\t0x1F40" stores 0x1F40 = 8000 under
        /// FREQUENCY for chip 0.
        /// </summary>
        private void addConstant(string[] values)
        {
            // The initial value is overwritten by TryParse whether or not parsing succeeds.
            var constant = Product.Product.ConstantsEnum.FREQUENCY;

            if (Enum.TryParse(values[1], out constant))
            {
                if (values.Length == (_product.NumberOfChips + 2))
                {
                    for (int i = 0; i < _product.NumberOfChips; i++)
                    {
                        UInt16 value = 0;
                        if (values[2 + i].StartsWith("0x"))
                        {
                            if (UInt16.TryParse(values[2 + i].Remove(0, 2), NumberStyles.HexNumber,
                                CultureInfo.InvariantCulture, out value))
                            {
                                //constant && value ok

                                try
                                {
                                    // Any failure of Add, such as a repeated constant when
                                    // Constants rejects duplicate keys, is rethrown with the
                                    // constant's name.
                                    _product.Chips[i].Constants.Add(constant, value);
                                }
                                catch (Exception e)
                                {
                                    throw new FileReaderException(string.Format("Could not add value to constants dictionary of constant {0}. {1}", constant, e));
                                }
                            }
                            else
                            {
                                throw new FileReaderException(string.Format("Could not parse value {0} of constant {1}.", values[2 + i], constant));
                            }
                        }
                        else
                        {
                            throw new FileReaderException(string.Format("Could not parse value {0} of constant {1}. Should be hex representation starting with 0x", values[2 + i], constant));
                        }
                    }
                }
                else
                {
                    throw new FileReaderException(string.Format("Column count for constant {0} invalid. Should have 3 columns.", constant));
                }
            }
            else
            {
                throw new FileReaderException("Could not parse constant name " + values[1] + " to enum. Is your constant defined?");
            }
        }

        /// <summary>
        /// Sets one Mapping field per line from column 1. Doubles use the invariant culture, so the
        /// decimal separator is a dot, while NX and NY parse as integers with the current culture.
        /// Unknown keys are ignored, and any parse or index failure is rethrown as
        /// FileReaderException.
        /// </summary>
        private void processMapping(String[] values)
        {
            try
            {
                switch (values[0])
                {
                    case "Z":
                        _product.Mapping.Z = Double.Parse(values[1], NumberStyles.Any, CultureInfo.InvariantCulture);
                        break;
                    case "X":
                        _product.Mapping.X = Double.Parse(values[1], NumberStyles.Any, CultureInfo.InvariantCulture);
                        break;
                    case "Y":
                        _product.Mapping.Y = Double.Parse(values[1], NumberStyles.Any, CultureInfo.InvariantCulture);
                        break;
                    case "DX":
                        _product.Mapping.DX = Double.Parse(values[1], NumberStyles.Any, CultureInfo.InvariantCulture);
                        break;
                    case "DY":
                        _product.Mapping.DY = Double.Parse(values[1], NumberStyles.Any, CultureInfo.InvariantCulture);
                        break;
                    case "NX":
                        _product.Mapping.NX = Int32.Parse(values[1]);
                        break;
                    case "NY":
                        _product.Mapping.NY = Int32.Parse(values[1]);
                        break;
                    case "TARGETS":
                        // TARGETS carries no value; it only switches the reader to target names.
                        State = StatesEnum.MAPPING_OK;
                        break;
                }
            }
            catch (Exception e)
            {
                throw new FileReaderException(string.Format("MAPPING information could not be parsed. {0}", e));
            }
        }
    }
}
