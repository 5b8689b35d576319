/*
 * Builds a product from database strings. CreateFromDB reads the product file into a Product with
 * its chips, the limit file into a test sequence, and the memory file into one memory map per
 * chip. It then assembles a ProductCode from chip constants and the OTP IO configuration bytes in
 * those maps. Setting ActiveTarget pushes the target into every chip's core configuration and into
 * its max-speed and resolution options. Products compare by database ID alone, while ProductCode
 * compares its identifying bytes and offers bit-field tests that classify the sensor and pick the
 * default active chip.
 */
using csem.Serialization.ParameterNodes;
using Quanorix.API.Hardware;
using Quanorix.API.Test;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Remoting.Messaging;

namespace Quanorix.API.Product
{
    public class Product : DataBlob
    {
        /// <summary>
        /// The name is a placeholder and the ID stays -1 until CreateFromDB or a caller sets them;
        /// Equals and GetHashCode depend on _id.
        /// </summary>
        private string _name = "PO_XXXX";
        private int _id = -1;
        private string _prodFile;
        private string _memFile;
        private string _limitFile;

        private int _nbrOfChips = 0;
        private Definitions.ChipVersion _chipversion;

        private List<Chip> _chips = new List<Chip>();

        private ProductCode _code = null;

        private Test.TestSequence _sequence = null;

        private PanelMapping _mapping = null;

        private Target _target = null;

        [Category("General")]
        [DisplayName("Product name")]
        [Description("Product name defined in PRODUCT (*.prod) file.")]
        public string Name
        {
            get { return _name; }
            set { ChangeProperty(ref _name, value); }
        }

        public string ShortName
        {
            get
            {
                // Cuts Name at its first dash, so "PO_1234-A" gives "PO_1234"; without a dash the
                // whole name is returned.
                if (Name.Contains("-"))
                {
                    return Name.Substring(0, Name.IndexOf("-"));
                }
                else
                {
                    return Name;
                }
            }
        }

        [Category("General")]
        [DisplayName("Product ID")]
        [Description("Product ID defined in database. -1 if not yet stored to database.")]
        public int ID
        {
            get { return _id; }
            set { ChangeProperty(ref _id, value); }
        }

        [Category("Files")]
        [DisplayName("Product File")]
        [Description("Product File defined in database.")]
        public string ProductFile
        {
            get { return _prodFile; }
            set { ChangeProperty(ref _prodFile, value); }
        }

        [Category("Files")]
        [DisplayName("Memory File")]
        [Description("Memory File defined in database.")]
        public string MemoryFile
        {
            get { return _memFile; }
            set { ChangeProperty(ref _memFile, value); }
        }

        [Category("Files")]
        [DisplayName("Limit File")]
        [Description("Limit File defined in database.")]
        public string LimitFile
        {
            get { return _limitFile; }
            set { ChangeProperty(ref _limitFile, value); }
        }

        [Category("General")]
        [DisplayName("Number of encoder chips")]
        [Description("Number of encoder chips on the product device.")]
        public int NumberOfChips
        {
            get { return _nbrOfChips; }
            set { ChangeProperty(ref _nbrOfChips, value); }
        }

        public List<Target> Targets { get; private set; } = new List<Target>();

        public Definitions.ChipVersion ChipVersion
        {
            get { return _chipversion; }
            set { ChangeProperty(ref _chipversion, value); }
        }
        /// <summary>
        /// Returns the live list and has no setter, so chips are added to it in place.
        /// </summary>
        public List<Chip> Chips { get { return _chips; } }

        [Category("General")]
        [Description("Product code defined in product file. This code is read from device to identify it's product.")]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public ProductCode Code
        {
            get { return _code; }
            set { ChangeProperty(ref _code, value); }
        }

        [Browsable(false)]
        public Test.TestSequence Sequence
        {
            get { return _sequence; }
            // TestSequenceDefined is computed from _sequence and has no setter, so its change is
            // raised here by hand.
            set { ChangeProperty(ref _sequence, value); RaisePropertyChanged("TestSequenceDefined");  }
        }

        [Category("Dependencies")]
        public bool TestSequenceDefined
        {
            get { return _sequence != null; }
        }

        [Category("Mapping")]
        [Description("Mapping information for panels of the product.")]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public PanelMapping Mapping
        {
            get { return _mapping; }
            set { ChangeProperty(ref _mapping, value); }
        }

        public Target ActiveTarget
        {
            get { return _target; }
            set
            {
                // The backing field is updated before the loop so every chip receives the new
                // target. Each chip must have option lists under BB and CC, because the dictionary
                // indexer throws on a missing key. The foreach casts each element to
                // MaxSpeedOption or ResolutionOption. ResolutionOption.ToString then formats
                // through this target.
                ChangeProperty(ref _target, value);
                foreach (Chip chip in _chips)
                {
                    chip.MemoryMap.ConfigurationRAM.Core.Target = _target;
                    foreach (MaxSpeedOption option in chip.ConfigurationOptions[Definitions.ConfigurationEnum.BB])
                    {
                        option.Target = _target;
                    }
                    foreach (ResolutionOption option in chip.ConfigurationOptions[Definitions.ConfigurationEnum.CC])
                    {
                        option.Target = _target;
                    }
                }
            }
        }

        public enum ConstantsEnum
        {
            FREQUENCY,
            ENC_PACKAGE,
            ENC_TYPE
        }

        public Product()
        {

        }

        /// <summary>
        /// Order matters here. The product file must be read first because it supplies the chips,
        /// and the memory maps must be loaded before the product code reads IO bytes from them.
        /// </summary>
        public static Product CreateFromDB(int id, string name, string prodFile, string limitFile, string memFile)
        {
            Quanorix.API.FileImport.ProductFileReader reader = new Quanorix.API.FileImport.ProductFileReader();
            Product product = reader.Read(StringToBlobArray(prodFile), 0);
            product.ID = id;
            product.ProductFile = prodFile;
            product.LimitFile = limitFile;
            product.MemoryFile = memFile;
            // Name is set after reading, so it overrides any name taken from the product file.
            product.Name = name;

            // load testsequence
            if (limitFile != string.Empty)
            {
                // Only an empty limit file string skips this step; Sequence then stays null and
                // TestSequenceDefined is false.
                Quanorix.API.FileImport.LimitFileReader lReader = new Quanorix.API.FileImport.LimitFileReader();
                product.Sequence = lReader.Read(StringToBlobArray(limitFile), 0);
            }

            // load memory maps from file
            foreach (Chip chip in product.Chips)
            {
                Quanorix.API.FileImport.MemoryFileReader mReader = new Quanorix.API.FileImport.MemoryFileReader();
                // Every chip reads the same memory file and picks its own section by ChipIndex.
                chip.MemoryMap = mReader.Read(StringToBlobArray(memFile), chip.ChipIndex);
            }


            // create product code
            // IO config is taken from OTP_C2, or from OTP_C1 if OTP_C2 is not programmed
            byte[] adapterIO = new byte[product.Chips.Count];
            // 0xFF in OTP_C2 counts as unprogrammed: c1IO 0x12 with c2IO 0xFF yields 0x12, while
            // c2IO 0x34 yields 0x34. Results are stored by ChipIndex, so each index must be below
            // Chips.Count.
            foreach (Chip chip in product.Chips)
            {
                byte c1IO = chip.MemoryMap.MemoryEntries[Communication.HIDCommunication.ADDR_OTP_C1_IOCONFIGCTRL].Data;
                byte c2IO = chip.MemoryMap.MemoryEntries[Communication.HIDCommunication.ADDR_OTP_C2_IOCONFIGCTRL].Data;

                adapterIO[chip.ChipIndex] = (c2IO == 0xff ? c1IO : c2IO);
            }

            // Branches on NumberOfChips from the product file, not on Chips.Count. Any count other
            // than 1 takes the two-chip path and reads Chips[0] and Chips[1]. When the needed
            // constants are missing, Code stays null.
            if (product.NumberOfChips == 1)
            {
                if (product.Chips[0].Constants.ContainsKey(ConstantsEnum.ENC_PACKAGE) && product.Chips[0].Constants.ContainsKey(ConstantsEnum.ENC_TYPE))
                {
                    product.Code = new ProductCode((ushort)product.Chips[0].Constants[ConstantsEnum.ENC_PACKAGE]
                        , (byte)product.Chips[0].Constants[ConstantsEnum.ENC_TYPE]
                        , Definitions.GlobalDefinitions.ChipVersionCode(product.ChipVersion)
                        , adapterIO[0]);
                }
            }
            else
            {
                if (product.Chips[0].Constants.ContainsKey(ConstantsEnum.ENC_PACKAGE)
                    && product.Chips[0].Constants.ContainsKey(ConstantsEnum.ENC_TYPE)
                    && product.Chips[1].Constants.ContainsKey(ConstantsEnum.ENC_TYPE))
                {
                    // The second chip adds only its ENC_TYPE and IO byte; the package and chip
                    // version come from the first chip and the product.
                    product.Code = new ProductCode((ushort)product.Chips[0].Constants[ConstantsEnum.ENC_PACKAGE]
                        , (byte)product.Chips[0].Constants[ConstantsEnum.ENC_TYPE]
                        , Definitions.GlobalDefinitions.ChipVersionCode(product.ChipVersion)
                        , adapterIO[0]
                        , true
                        , (byte)product.Chips[1].Constants[ConstantsEnum.ENC_TYPE]
                        , adapterIO[1]);
                }
            }

            return product;
        }


        public override string ToString()
        {
            // ID 12 and name "PO_1234-A" give "12 - PO_1234-A".
            return string.Format("{0} - {1}", ID, Name);
        }
        

        public override bool Equals(object obj)
        {
            Product product = obj as Product;
            if (product == null) return false;
            // Only ID counts, so two products not yet stored, both with ID -1, are equal.
            return this.ID == product.ID;
        }

        public override int GetHashCode()
        {
            return this.ID.GetHashCode();
        }
    }

    /// <summary>
    /// Serialized as a parameter node. The private constructor serves deserialization, and
    /// properties missing from a node are skipped on read.
    /// </summary>
    [ParameterNode(true, true, ParameterNode.Version.V2)]
    public class ProductCode : IParameterNodeSerializable
    {
        private ProductCode()
        { }

        /// <summary>
        /// Only the package and the first chip type are required; the other values default to zero
        /// and false, which describes a one-chip code.
        /// </summary>
        public ProductCode(ushort package, byte chip1, byte chipVersionCode = 0, byte ioConfigCtrl1 = 0, bool chip2existant = false, byte chip2 = 0, byte ioConfigCtrl2 =0)
        {
            Package = package;
            Chip1 = chip1;
            Chip2 = chip2;
            ChipVersionCode = chipVersionCode;
            IOConfigCtrl1 = ioConfigCtrl1;
            IOConfigCtrl2 = ioConfigCtrl2;
            Chip2Existant = chip2existant;
        }

        [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
        public ushort Package { get; private set; }
        [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
        public byte Chip1 { get; private set; }
        [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
        public bool Chip2Existant { get; private set; }
        [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
        public byte Chip2 { get; private set; }
        [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
        public byte ChipVersionCode { get; private set; }
        [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
        public byte IOConfigCtrl1 { get; private set; }
        [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
        public byte IOConfigCtrl2 { get; private set; }


        /// <summary>
        /// ChipVersionCode is compared here but left out of GetHashCode. That still fits the hash
        /// rule, because equal codes always hash the same. A code with a second chip never equals
        /// one without, and the second-chip fields count only when both have it.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is ProductCode)
            {
                ProductCode other = obj as ProductCode;
                if (Chip2Existant)
                {
                    return other.Chip2Existant
                        && other.Package == Package
                        && other.Chip1 == Chip1
                        && other.IOConfigCtrl1 == IOConfigCtrl1
                        && other.ChipVersionCode == ChipVersionCode
                        && other.Chip2 == Chip2
                        && other.IOConfigCtrl2 == IOConfigCtrl2;
                }
                else
                {
                    return !other.Chip2Existant
                        && other.Package == Package
                        && other.Chip1 == Chip1
                        && other.ChipVersionCode == ChipVersionCode
                        && other.IOConfigCtrl1 == IOConfigCtrl1;
                }
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            if (Chip2Existant)
            {
                return Package.GetHashCode()
                    ^ Chip1.GetHashCode()
                    ^ Chip2.GetHashCode()
                    ^ IOConfigCtrl1.GetHashCode()
                    ^ IOConfigCtrl2.GetHashCode();
            }
            else
            {
                return Package.GetHashCode()
                    ^ Chip1.GetHashCode()
                    ^ IOConfigCtrl1.GetHashCode();
            }
        }

        public ParameterNode GetConfig()
        {
            return null;
        }

        public void SetConfig(ParameterNode node)
        {
        }

        /// <summary>
        /// Traced on the bit field Chip &amp; 28: Chip1 field 4 with Chip2 field 8 gives 1, and the
        /// reverse gives 0. For SSI or SPI codes, bit 7 of Chip1 decides: Chip1 0x8C (field 12, bit
        /// 7 set) with Chip2 field 12 gives 0, while 0x0C gives 1. Every other combination returns
        /// 0.
        /// </summary>
        public int GetDefaultActiveChipIndex()
        {
            // no second chip -> default is 0
            if (!Chip2Existant) { return 0; }

            // IT sensor
            if ((Chip1 & 28) == 4 && (Chip2 & 28) == 8) { return 1; }
            if ((Chip1 & 28) == 8 && (Chip2 & 28) == 4) { return 0; }

            //SA sensor
            if (IsSPI || IsSSI) //SSI or SPI
            {
                if (LeadIs0) { return 0; }
                else { return 1; }
            }

            //unknown modes -> N/A
            return 0;
        }

        public bool IsITSensor
        {
            get
        {
                // True only for two-chip codes whose fields (mask 28) are 4 and 8 in either order,
                // the same pairs the first checks in GetDefaultActiveChipIndex test.
                return Chip2Existant
                    && ((Chip1 & 28) == 4 && (Chip2 & 28) == 8
                    || (Chip1 & 28) == 8 && (Chip2 & 28) == 4);
            }
        }

        public bool IsAbsoluteSensor
        {
            get { return IsSPI || IsSSI; }
        }

        public byte EncTypeChipNumber
        {
            // Takes the low two bits of Chip1, so the result is 0 to 3; Chip1 0x8E gives 2.
            get { return (byte)(Chip1 & 3); }
        }

        public bool LeadIs0
        {
            get { return (Chip1 & 128) == 128; }
        }

        public bool IsSSI
        {
            get
            {
                // A single-chip code needs only Chip1's field (mask 28) to equal 12; with a second
                // chip both fields must be 12. IsSPI does the same with 16, so a code can never be
                // both.
                if ((Chip1 & 28) == 12)
                {
                    if (!Chip2Existant) { return true; }
                    return (Chip2 & 28) == 12;
                }
                return false;
            }
        }

        public bool IsSPI
        {
            get
            {
                if ((Chip1 & 28) == 16)
                {
                    if (!Chip2Existant) { return true; }
                    return (Chip2 & 28) == 16;
                }
                return false;
            }
        }
    }
}
