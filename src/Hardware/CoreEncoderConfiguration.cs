/*
 * Holds the core settings of one encoder configuration (supply voltage, orientation, maximum
 * speed, resolution, voltage option and target). It derives period and index figures from them and
 * builds the two orientation bytes used for a coil mode. Each settable value goes through
 * ChangeProperty from the base class, and most are marked with ParameterNodeProperty for
 * parameter-node serialization. Only the UNDEFINED location keeps its product configuration in the
 * object itself. For RAM, OTP and FILE it is read from and written to the active pic product held
 * by EncoderManager, so every instance at the same location works on that one shared
 * configuration.
 */
using Quanorix.API.Definitions;
using Quanorix.API.PicProduct;
using Quanorix.API.Product;
using csem.Serialization.ParameterNodes;

namespace Quanorix.API.Hardware
{
  [ParameterNode()]
  public class CoreEncoderConfiguration : EncoderConfigurationBase, IParameterNodeSerializable, IParameterNode
  {
    private double _supply = 5.0;
    private OrientationOption _orientation;
    private MaxSpeedOption _maxSpeed;
    private ResolutionOption _resolution;
    /// <summary>
    /// Starts with a fixed voltage option, so Voltage is non-null on a new instance until set
    /// otherwise; GetOrientationData reads Voltage.Code without a check.
    /// </summary>
    private VoltageOption _voltage = new VoltageOption(0x50, 0x05);
    private Target _target;
    /// <summary>
    /// Product configuration used only while StorageLocation is UNDEFINED; the other locations go
    /// to the active pic product instead.
    /// </summary>
    PicProductConfiguration _undefPicProductConfiguration = new PicProductConfiguration(ConfigurationLocation.UNDEFINED);

    private CoreEncoderConfiguration() : base() { }
    public CoreEncoderConfiguration(ConfigurationLocation loc) : base(loc) { }

    [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
    [System.ComponentModel.DisplayName("Supply Voltage")]
    public double SupplyVoltage { get { return _supply; } set { ChangeProperty(ref _supply, value, "SupplyVoltage"); } }

    [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
    public OrientationOption Orientation { get { return _orientation; } set { ChangeProperty(ref _orientation, value, "Orientation"); } }
    [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
    public MaxSpeedOption MaxSpeed { get { return _maxSpeed; } set { ChangeProperty(ref _maxSpeed, value, "MaxSpeed"); } }
    [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
    public ResolutionOption Resolution { get { return _resolution; } set { ChangeProperty(ref _resolution, value, "Resolution"); } }
    [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
    public VoltageOption Voltage { get { return _voltage; } set { ChangeProperty(ref _voltage, value, "Voltage"); } }
    public Target Target
    {
      get
      {
        return _target;
      }
      // Pushes the new target into the MaxSpeed and Resolution options before storing it, so those
      // options already carry it when the change is recorded; a null option is skipped. Because
      // CopyFrom takes options by reference, this also updates option objects shared with the
      // source configuration.
      set
      {
        if (MaxSpeed != null)
          MaxSpeed.Target = value;

        if (Resolution != null)
          Resolution.Target = value;

        ChangeProperty(ref this._target, value, "Target");
      }
    }

    /// <summary>
    /// Private, yet marked for serialization, so the product configuration travels with this node.
    /// OTP maps to the FLASH configuration; no active pic product, or a location outside the four
    /// listed, gives null.
    /// </summary>
    [ParameterNodeProperty]
    private PicProductConfiguration PicProductConfig
    {
      get
      {
        if (StorageLocation == ConfigurationLocation.RAM)
          return EncoderManager.Instance.ActivePicProduct?.RAMConfig;
        else if (StorageLocation == ConfigurationLocation.OTP)
          return EncoderManager.Instance.ActivePicProduct?.FLASHConfig;
        else if (StorageLocation == ConfigurationLocation.FILE)
          return EncoderManager.Instance.ActivePicProduct?.FILEConfig;
        else if (StorageLocation == ConfigurationLocation.UNDEFINED)
          return _undefPicProductConfiguration;

        else
          return null;
      }
      // Writes are dropped whenever no pic product is active, even at UNDEFINED, whose value lives
      // in this object.
      set
      {
        if (EncoderManager.Instance.ActivePicProduct != null)
        {
          if (StorageLocation == ConfigurationLocation.RAM) EncoderManager.Instance.ActivePicProduct.RAMConfig = value;
          if (StorageLocation == ConfigurationLocation.OTP) EncoderManager.Instance.ActivePicProduct.FLASHConfig = value;
          if (StorageLocation == ConfigurationLocation.FILE) EncoderManager.Instance.ActivePicProduct.FILEConfig = value;
          if (StorageLocation == ConfigurationLocation.UNDEFINED) _undefPicProductConfiguration = value;
        }
      }
    }

    /// <summary>
    /// Integer arithmetic, truncated: CPP times four divided by the index pulses, so CPP 1000 with
    /// 3 index pulses gives 4000 / 3 = 1333. No resolution or zero index pulses gives 0 instead of
    /// dividing.
    /// </summary>
    public int IndexCount
    {
      get { return (IndexesPerPeriod != 0 && Resolution != null ? Resolution.CPP * 4 / IndexesPerPeriod : 0); }
    }
    public int IndexesPerPeriod
    {
      get { return (Resolution != null ? Resolution.IndexPulses : 0); }
    }

    public double PeriodLength
    {
      get
      {
        // A target with more than one track uses the chip index EncoderManager marks as the
        // default active one; a single-track target uses index 0, and no target gives 0.
        return (Target != null ? Target.Tracks.Count > 1 ? Target.GetLengthPerPeriod(EncoderManager.Instance.DefaultActiveChipIndex) : Target.GetLengthPerPeriod(0) : 0);
      }
    }
    /// <summary>
    /// Period length divided by the product of index pulses and index count, times count. Example:
    /// period 20, IndexesPerPeriod 2, IndexCount 2000 gives 20 / 4000 = 0.005 per count, so 400
    /// counts give 2.0.
    /// </summary>
    public double CalculateDisplayUnitFromCount(int count)
    {
      return (PeriodLength / (IndexesPerPeriod * IndexCount)) * count;
    }

    /// <summary>
    /// Starts as ten zero bytes.
    /// </summary>
    private byte[] _shadowData = new byte[10];
    public byte[] ShadowData { get { return _shadowData; } set { ChangeProperty(ref this._shadowData, value, "ShadowData"); } }

    /// <summary>
    /// Options are copied by reference, not cloned; the product configuration is copied into this
    /// location's own configuration, if it has one (none for RAM, OTP or FILE without an active
    /// pic product).
    /// </summary>
    public override void CopyFrom(EncoderConfigurationBase src)
    {
      CoreEncoderConfiguration sysConfig = src as CoreEncoderConfiguration;
      if (sysConfig != null)
      {
        // Target is assigned after MaxSpeed and Resolution so its setter writes the source's
        // target into the options just taken over.
        Orientation = sysConfig.Orientation;
        Resolution = sysConfig.Resolution;
        MaxSpeed = sysConfig.MaxSpeed;
        Voltage = sysConfig.Voltage;
        Target = sysConfig.Target;
        // Copies only when both sides have a product configuration; if either is null this side's
        // configuration is left as it is.
        if (sysConfig.PicProductConfig != null)
          PicProductConfig?.CopyFrom(sysConfig.PicProductConfig);
      }
    }

    /// <summary>
    /// Same as CopyFrom but Target is left alone; the Target setter does not run, so the copied
    /// MaxSpeed and Resolution keep whatever target they carried in the source.
    /// </summary>
    public void CopyFromWOTarget(EncoderConfigurationBase src)
    {
      CoreEncoderConfiguration sysConfig = src as CoreEncoderConfiguration;
      if (sysConfig != null)
      {
        Orientation = sysConfig.Orientation;
        Resolution = sysConfig.Resolution;
        MaxSpeed = sysConfig.MaxSpeed;
        Voltage = sysConfig.Voltage;

        if (sysConfig.PicProductConfig != null)
          PicProductConfig?.CopyFrom(sysConfig.PicProductConfig);
      }
    }

    /// <summary>
    /// Returns two bytes, the first from the BB entry and the second from the TR entry, each read
    /// from the memory map with its two low bits replaced according to the coil mode. A Voltage
    /// code of 0x33 swaps in the second address table. A coil mode not listed below (an odd value
    /// or one above 0x0e) reads nothing and returns two zero bytes.
    /// </summary>
    public byte[] GetOrientationData(Quanorix.API.Product.MemoryMapping memMap, byte coilMode)
    {
      //MTYP 0 = DB
      //MTYP 1 = PC/TR
      //MTYP 2,3,4,5,6 = unknown

      //COILmode : 0b00 QuanorixCode, 0b01 Quadrature, 0b10 Sinus, 0b11 unknown

      ushort[] MTYPaddr = { 962, 961, 964, 963, 966, 965 };

      byte BBSetting = 0;
      byte TRSetting = 0;
      if (Voltage.Code == 0x33)
        MTYPaddr = new ushort[] { 1000, 999, 1002, 1001, 1004, 1003 };

      switch (coilMode)
      {
        // Mode 0x0a reads the same address pair as 0x00.
        case 0x00: //QuanorixCode
        case 0x0a:
          BBSetting = memMap.MemoryEntries[MTYPaddr[0]].Data;
          TRSetting = memMap.MemoryEntries[MTYPaddr[1]].Data;
          break;
        case 0x02: //Undefined
        case 0x08: //Undefined
        case 0x0c: //Undefined
        case 0x0e: //Undefined
          BBSetting = memMap.MemoryEntries[MTYPaddr[2]].Data;
          TRSetting = memMap.MemoryEntries[MTYPaddr[3]].Data;
          break;
        case 0x04: //Quadrature
        case 0x06: //Unterdefined Quadrature
          BBSetting = memMap.MemoryEntries[MTYPaddr[4]].Data;
          TRSetting = memMap.MemoryEntries[MTYPaddr[5]].Data;
          break;
      }

      // The first byte's low two bits take coilMode bits 2 and 3, the second byte's take coilMode
      // bit 1, and the upper six bits are kept. Example: coilMode 0x06 with entries 0xA7 and 0x13
      // gives 0xA4 | 0x01 = 0xA5 and 0x10 | 0x02 = 0x12.
      switch (coilMode)
      {
        case 0x00:
          BBSetting = (byte)((BBSetting & 0xfc) | 0x00);
          TRSetting = (byte)((TRSetting & 0xfc) | 0x00);
          break;
        case 0x02:
          BBSetting = (byte)((BBSetting & 0xfc) | 0x00);
          TRSetting = (byte)((TRSetting & 0xfc) | 0x02);
          break;
        case 0x04:
          BBSetting = (byte)((BBSetting & 0xfc) | 0x01);
          TRSetting = (byte)((TRSetting & 0xfc) | 0x00);
          break;
        case 0x06:
          BBSetting = (byte)((BBSetting & 0xfc) | 0x01);
          TRSetting = (byte)((TRSetting & 0xfc) | 0x02);
          break;
        case 0x08:
          BBSetting = (byte)((BBSetting & 0xfc) | 0x02);
          TRSetting = (byte)((TRSetting & 0xfc) | 0x00);
          break;
        case 0x0a:
          BBSetting = (byte)((BBSetting & 0xfc) | 0x02);
          TRSetting = (byte)((TRSetting & 0xfc) | 0x02);
          break;
        case 0x0c:
          BBSetting = (byte)((BBSetting & 0xfc) | 0x03);
          TRSetting = (byte)((TRSetting & 0xfc) | 0x00);
          break;
        case 0x0e:
          BBSetting = (byte)((BBSetting & 0xfc) | 0x03);
          TRSetting = (byte)((TRSetting & 0xfc) | 0x02);
          break;
      }
      return new byte[] { BBSetting, TRSetting };
    }

    /// <summary>
    /// Empty: applying a node changes nothing here, and GetConfig returns null.
    /// </summary>
    public override void SetConfig(ParameterNode node)
    {

    }

    public override ParameterNode GetConfig()
    {
      return null;
    }
  }
}
