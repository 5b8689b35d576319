/*
 * Keeps one process-wide registry of encoder products and of the PIC products attached to them,
 * both loaded from the product database when the instance is created. Callers choose the active
 * product either directly or through a PIC product, whose attached product ID selects the matching
 * product. The active chip index then resolves the chip used by the option lookups. Target changes
 * go through this class, which refreshes the PIC product's RAM parameters and raises a change
 * notice for ActiveProduct.
 */
using Quanorix.API.Communication;
using Quanorix.API.Database;
using Quanorix.API.Definitions;
using Quanorix.API.Exceptions;
using Quanorix.API.PicProduct;
using Quanorix.API.Product;
using csem.DataBinding;
using csem.Log;
using csem.Serialization.ParameterNodes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Quanorix.API.Hardware
{
    [ParameterNode(true, true, ParameterNode.Version.V2)]
    public sealed class EncoderManager : NotifyPropertyChanged, IParameterNodeSerializable
    {
        private PicProduct.PicProduct _activePicProduct;
        private Product.Product _activeProduct;
        private int _activeChipNo;
        private AirGapRangeEnum _airGapRange;
        private bool _useAirGapDependentStdLut;
        private Logger _logger;
        /// <summary>
        /// Created by the static initializer, so the database queries in the constructor run on
        /// first use of the class. An exception there surfaces as a TypeInitializationException.
        /// </summary>
        private static readonly EncoderManager _instance = new EncoderManager();

        public PicProduct.PicProduct ActivePicProduct
        {
            get { return _activePicProduct; }
            private set { ChangeProperty(ref _activePicProduct, value, "ActivePicProduct"); }
        }
        public Product.Product ActiveProduct
        {
            get
            {
                return _activeProduct;
            }
            private set { ChangeProperty(ref _activeProduct, value, "ActiveProduct"); }
        }
        public int ActiveChipIndex
        {
            get { return _activeChipNo; }
            set { ChangeProperty(ref _activeChipNo, value, "ActiveChipIndex"); }
        }
        public Chip ActiveChip
        {
            get
            {
                // An index past the last chip falls back to chip 0. With one chip and index 1, 0 <
                // 1 picks chip 0. With no active product the result is null.
                return ActiveProduct?.Chips[ActiveProduct?.NumberOfChips - 1 < ActiveChipIndex ? 0 : ActiveChipIndex];
            }
        }
        public int DefaultActiveChipIndex
        {
            get
            {
                // An active PIC product decides the default index; otherwise the product code
                // does. When neither is set, 0 is returned.
                if (ActivePicProduct == null)
                    return ActiveProduct?.Code.GetDefaultActiveChipIndex() ?? 0;
                else
                    return ActivePicProduct?.GetDefaultActiveChipIndex() ?? 0;
            }
        }
        public Chip DefaultActiveChip
        {
            get
            {
                // Unlike ActiveChip, this uses the default index without a range fallback.
                return ActiveProduct?.Chips[DefaultActiveChipIndex];
            }
        }

        public AirGapRangeEnum ActiveAirGapRange
        {
            get { return _airGapRange; }
            set
            {
                ChangeProperty(ref _airGapRange, value, "ActiveAirGapRange");
            }
        }

        public bool UseAirGapDependentStdLut
        {
            get { return _useAirGapDependentStdLut; }
            set
            {
                ChangeProperty(ref _useAirGapDependentStdLut, value, "UseAirGapDependentStdLut");
            }
        }

        /// <summary>
        /// Both registries are filled once in the constructor and keyed by code, so when two
        /// entries share a code the first one is kept.
        /// </summary>
        internal Dictionary<PicProduct.PicProductCode, PicProduct.PicProduct> AllPicProducts { get; private set; } = new Dictionary<PicProductCode, PicProduct.PicProduct>();
        internal Dictionary<ProductCode, Product.Product> Products { get; private set; } = new Dictionary<ProductCode, Product.Product>();

        private EncoderManager() : base(null)
        {
            _logger = new Logger("EncoderManager");
            // Each row is resolved to a product through its ProductID, defaulting to 0. Rows whose
            // lookup yields null are skipped.
            foreach (DataRow row in ProductDatabase.Instance.Select("* FROM Products").Rows)
            {
                Product.Product product = ProductDatabase.Instance.GetProduct(DatabaseConnector.GetRowValue<int>(row, "ProductID", 0));
                if (product != null)
                {
                    // The duplicate check runs before the name filter, so a product reusing a
                    // registered code is logged even if its name would be filtered out. Only names
                    // containing the six-zero sequence are added.
                    if (Products.ContainsKey(product.Code))
                        _logger.Error("Identical product codes for " + Products[product.Code].Name + " and " + product.Name + ". " + product.Name + " will not be available in Assist!");
                    else if (product.Name.Contains("000000"))
                        Products.Add(product.Code, product);
                }
            }

            // PIC products load only when neither test-software flag is set. Otherwise the PIC
            // registry stays empty and SetPicProduct always throws.
            if (!GlobalDefinitions.IsPanelTestSW && !GlobalDefinitions.IsPCBTestSW)
            {
                foreach (DataRow row in ProductDatabase.Instance.Select("* FROM PICPROD.PicProduct").Rows)
                {
                    try
                    {
                        PicProduct.PicProduct picProduct = PicProduct.PicProduct.CreateFromDb(
                            DatabaseConnector.GetRowValue<int>(row, "ID", 0),
                            DatabaseConnector.GetRowValue<string>(row, "Name", ""),
                            DatabaseConnector.GetRowValue<int>(row, "AttachedProductID", 0),
                            DatabaseConnector.GetRowValue<string>(row, "PicProductFile", ""));
                        if (picProduct != null)
                        {
                            if (AllPicProducts.ContainsKey(picProduct.Code))
                                _logger.Error("Identical PicProduct codes for " + AllPicProducts[picProduct.Code].Name + " and " + picProduct.Name + ". " + picProduct.Name + " will not be available in Assist!");
                            else
                                AllPicProducts.Add(picProduct.Code, picProduct);
                        }

                    }
                    catch (Exception ex)
                    {
                        // A failing row is logged and rethrown, which aborts construction of the
                        // single instance.
                        _logger.Error(ex.Message);
                        throw ex;
                    }

                }
            }
        }
        public static EncoderManager Instance { get { return _instance; } }

        public void NullActiveProduct()
        {
            ActiveProduct = null;
        }

        public void NullActivePicProduct()
        {
            ActivePicProduct = null;
        }

        /// <summary>
        /// A known code makes the product active and resets the chip index to 0. An unknown code
        /// clears the active product, leaves any active PIC product as it is, and throws with the
        /// code fields in hex. The second chip's fields appear only when the code reports a second
        /// chip.
        /// </summary>
        public void SetProduct(ProductCode key)
        {
            if (Products.ContainsKey(key))
            {
                ActiveProduct = Products[key];
                ActiveChipIndex = 0;
            }
            else
            {
                ActiveProduct = null;
                if (key.Chip2Existant)
                    throw new EncoderTypeNotSupportedException("Encoder type is not compatible with this version of Assist.\nPlease contact support@encoder-vendor.example. \n\nProduct code: P=0x" + key.Package.ToString("X4") + "/V=0x" + key.ChipVersionCode.ToString("X2") + "/T1=0x" + key.Chip1.ToString("X2") + "/IO1=0x" + key.IOConfigCtrl1.ToString("X2") + "/T2=0x" + key.Chip2.ToString("X2") + "/IO2=0x" + key.IOConfigCtrl2.ToString("X2"));
                else
                    throw new EncoderTypeNotSupportedException("Encoder type is not compatible with this version of Assist.\nPlease contact support@encoder-vendor.example. \n\nProduct code: P=0x" + key.Package.ToString("X4") + "/V=0x" + key.ChipVersionCode.ToString("X2") + "/T1=0x" + key.Chip1.ToString("X2") + "/IO1=0x" + key.IOConfigCtrl1.ToString("X2"));
            }

        }

        /// <summary>
        /// Takes the product as given, null included, without checking the registry.
        /// </summary>
        public void SetProduct(Product.Product prod)
        {
            ActiveProduct = prod;
            ActiveChipIndex = 0;
        }

        public void SetPicProduct(PicProductCode key)
        {
            // A missing key makes the dictionary indexer throw. The catch clears both active
            // products before reporting the hardware, interface, firmware and version codes.
            try
            {
                ActivePicProduct = AllPicProducts[key];
            }
            catch
            {
                ActivePicProduct = null;
                ActiveProduct = null;
                throw new EncoderTypeNotSupportedException("Encoder type is not compatible with this version of Assist.\nPlease contact support@encoder-vendor.example. \n\nProduct code: H=0x" + ((int)key.HwType).ToString("X2") + "/I=0x" + ((int)key.HwIfType).ToString("X2") + "/F=0x" + ((int)key.FwType).ToString("X2") + "/V=0x" + key.FwVersion.ToString("X2"));
            }
            try
            {
                // The PIC product must be set first, because this lookup reads its attached
                // product ID. If no product has that ID, First throws and only the product is
                // cleared, so the PIC product stays active.
                ActiveProduct = Products.First(x => x.Value.ID == ActivePicProduct.AttachedProductID).Value;
            }
            catch
            {
                ActiveProduct = null;
                throw new EncoderTypeNotSupportedException(string.Format("Encoder type is not compatible with this version of Assist.\nPlease contact support@encoder-vendor.example. \n\nDetected: {0},  H=0x{1}/I=0x{2}/F=0x{3}/V=0x{4}.\nAttached product ID not found: {5}.",
                    ActivePicProduct.ShortName, ((int)key.HwType).ToString("X2"), ((int)key.HwIfType).ToString("X2"), ((int)key.FwType).ToString("X2"), key.FwVersion.ToString("X2"),
                    ActivePicProduct.AttachedProductID));
            }
            ActiveChipIndex = 0;
            // Renames the registered product object itself, so the PIC product's name also shows
            // when that product is later chosen through SetProduct.
            ActiveProduct.Name = ActivePicProduct.Name;
        }

        /// <summary>
        /// The option lookups share one pattern. Each takes the chip's option list for one
        /// configuration key, casts every element to the expected option type and returns the first
        /// match. Each returns null when no product is active or nothing matches.
        /// </summary>
        public MaxSpeedOption GetMaxSpeedOption(byte key, int chipIndex)
        {
            if (_activeProduct?.Chips[chipIndex].ConfigurationOptions[ConfigurationEnum.BB] != null)
            {
                foreach (MaxSpeedOption o in _activeProduct.Chips[chipIndex].ConfigurationOptions[ConfigurationEnum.BB].Cast<MaxSpeedOption>())
                {
                    if (o.Code == key)
                        return o;
                }
            }
            return null;
        }

        public ResolutionOption GetResolutionOption(byte key, int chipIndex)
        {
            if (_activeProduct?.Chips[chipIndex].ConfigurationOptions[ConfigurationEnum.CC] != null)
            {
                foreach (ResolutionOption o in _activeProduct.Chips[chipIndex].ConfigurationOptions[ConfigurationEnum.CC].Cast<ResolutionOption>())
                {
                    if (o.Code == key)
                        return o;
                }
            }
            return null;
        }

        public OrientationOption GetOrientationOption(byte key, int chipIndex)
        {
            // This lookup has no null guard. With no active product, the foreach gets null and
            // throws NullReferenceException instead of returning null.
            foreach (OrientationOption o in ActiveProduct?.Chips[chipIndex].ConfigurationOptions[ConfigurationEnum.A])
            {
                if (o.Code == key)
                    return o;
            }

            return null;
        }

        public VoltageOption GetVoltageOption(double voltage, int chipIndex)
        {
            if (_activeProduct?.Chips[chipIndex].ConfigurationOptions[ConfigurationEnum.E] != null)
            {
                foreach (VoltageOption o in _activeProduct.Chips[chipIndex].ConfigurationOptions[ConfigurationEnum.E].Cast<VoltageOption>())
                {
                    // Voltages match only on exact double equality, so the caller must pass the
                    // very value the option holds.
                    if (o.Voltage == voltage)
                        return o;
                }
            }
            return null;
        }

        public VoltageOption GetVoltageOption(byte code, int chipIndex)
        {
            if (_activeProduct?.Chips[chipIndex].ConfigurationOptions[ConfigurationEnum.E] != null)
            {
                foreach (VoltageOption o in _activeProduct.Chips[chipIndex].ConfigurationOptions[ConfigurationEnum.E].Cast<VoltageOption>())
                {
                    if (o.Code == code)
                        return o;
                }
            }
            return null;
        }

        public LUTOption GetLUTOption(byte code, int chipIndex)
        {
            if (_activeProduct?.Chips[chipIndex].ConfigurationOptions[ConfigurationEnum.D] != null)
            {
                foreach (LUTOption o in _activeProduct.Chips[chipIndex].ConfigurationOptions[ConfigurationEnum.D].Cast<LUTOption>())
                {
                    if (o.Code == code)
                        return o;
                }
            }
            return null;
        }

        /// <summary>
        /// Requires an active product. The ActiveProduct setter is not used here, so the change
        /// notice is raised by hand after the PIC parameters are refreshed.
        /// </summary>
        public void SetTarget(Target target)
        {
            ActiveProduct.ActiveTarget = target;
            SetPicProductTargetParams();
            RaisePropertyChanged("ActiveProduct");
        }

        /// <summary>
        /// trackIndex defaults to the first track and must exist on the active target.
        /// </summary>
        public void SetTargetPeriodValue(double value, int trackIndex = 0)
        {
            ActiveProduct.ActiveTarget.Tracks[trackIndex].PeriodValue = value;
            SetPicProductTargetParams();
            RaisePropertyChanged("ActiveProduct");
        }

        /// <summary>
        /// Copies track data into PIC RAM parameters 0, 1 and 6. This happens only with an active
        /// PIC product and a target with more than one track and a spiral track index of at least
        /// 0. Spiral index 1 sets parameter 6 to 0; any other index swaps the values in parameters
        /// 0 and 1 and sets parameter 6 to 1. Targets that are neither Scale nor Codewheel change
        /// nothing.
        /// </summary>
        private void SetPicProductTargetParams()
        {
            // Each else binds to the nearest open if: the first else to the spiral-index check,
            // and the else if to the Scale check.
            if (ActivePicProduct != null && ActiveProduct.ActiveTarget != null)
                if (ActiveProduct.ActiveTarget.Tracks.Count > 1 && ActiveProduct.ActiveTarget.SpiralTrackIndex >= 0)
                    if (ActiveProduct.ActiveTarget is Scale)
                        if (ActiveProduct.ActiveTarget.SpiralTrackIndex == 1)
                        {
                            ActivePicProduct.RAMConfig.Params[0].Value = (ushort)ActiveProduct.ActiveTarget.TrackFraction1Div0.Denominator;
                            ActivePicProduct.RAMConfig.Params[1].Value = (ushort)ActiveProduct.ActiveTarget.TrackFraction1Div0.Numerator;
                            ActivePicProduct.RAMConfig.Params[6].Value = 0;
                        }
                        else
                        {
                            ActivePicProduct.RAMConfig.Params[0].Value = (ushort)ActiveProduct.ActiveTarget.TrackFraction1Div0.Numerator;
                            ActivePicProduct.RAMConfig.Params[1].Value = (ushort)ActiveProduct.ActiveTarget.TrackFraction1Div0.Denominator;
                            ActivePicProduct.RAMConfig.Params[6].Value = 1;
                        }
                    else if (ActiveProduct.ActiveTarget is Codewheel)
                        if (ActiveProduct.ActiveTarget.SpiralTrackIndex == 1)
                        {
                            // Period values are truncated to ushort. With track 0 at 64 and track
                            // 1 at 63, spiral index 1 gives parameters 64, 63 and 0, and index 0
                            // gives 63, 64 and 1.
                            ActivePicProduct.RAMConfig.Params[0].Value = (ushort)ActiveProduct.ActiveTarget.Tracks[0].PeriodValue;
                            ActivePicProduct.RAMConfig.Params[1].Value = (ushort)ActiveProduct.ActiveTarget.Tracks[1].PeriodValue;
                            ActivePicProduct.RAMConfig.Params[6].Value = 0;
                        }
                        else
                        {
                            ActivePicProduct.RAMConfig.Params[0].Value = (ushort)ActiveProduct.ActiveTarget.Tracks[1].PeriodValue;
                            ActivePicProduct.RAMConfig.Params[1].Value = (ushort)ActiveProduct.ActiveTarget.Tracks[0].PeriodValue;
                            ActivePicProduct.RAMConfig.Params[6].Value = 1;
                        }
        }

        public EncoderLUT GetZeroLUT()
        {
            // The constructor already fills every entry and sets the Zero option, and the FILE
            // location makes the table writable.
            EncoderLUT l = new EncoderLUT(ConfigurationLocation.FILE);
            l.LUTOption = LUTOption.Zero;
            return l;
        }

        public EncoderLUT GetDefaultLUT()
        {
            EncoderLUT l = new EncoderLUT(ConfigurationLocation.FILE);
            try
            {
                // The relative path is resolved against the process's current directory.
                l.FromTXT("FileImport\\DefaultLUT.txt");
                l.LUTOption = LUTOption.Default;
            }
            catch (Exception)
            {
                // Any exception lands here, parse errors included. The returned table keeps the
                // Zero option, and entries read before a parse error stay replaced.
                _logger.Error("Loading default LUT failed. DefaultLUT.txt could not be found. Using ZeroLUT instead.");
            }
            return l;
        }
        /// <summary>
        /// GetConfig returns null and SetConfig ignores its node.
        /// </summary>
        public ParameterNode GetConfig() { return null; }
        public void SetConfig(ParameterNode node) { }
    }
}
