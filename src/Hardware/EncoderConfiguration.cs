/*
 * Groups one encoder's settings into a core configuration, a lookup table and a serial number,
 * plus an enabled flag and a type string; the public constructor creates all three parts with the
 * same storage location. Copying is delegated to the existing part objects, and ToString turns
 * their option numbers into an encoder code.
 */
using Quanorix.API.Definitions;
using Quanorix.API.Product;
using csem.Serialization.ParameterNodes;

namespace Quanorix.API.Hardware
{
  [ParameterNode()]
  public class EncoderConfiguration : EncoderConfigurationBase
  {
    /// <summary>
    /// Leaves Core, LUT and SN null; only the public constructor creates them.
    /// </summary>
    private EncoderConfiguration() : base() { }

    public EncoderConfiguration(ConfigurationLocation loc) : base(loc)
    {
      _core = new CoreEncoderConfiguration(loc);
      _lut = new EncoderLUT(loc);
      _encoderSN = new SerialNumber(loc);
    }

    private bool _enabled = false;
    public bool Enabled
    {
      get => _enabled;
      set => ChangeProperty(ref _enabled, value, "Enabled");
    }

    private CoreEncoderConfiguration _core;
    [ParameterNodeProperty]
    public CoreEncoderConfiguration Core
    {
      get => _core;
      set => ChangeProperty(ref _core, value, "Core");
    }

    private EncoderLUT _lut;
    [ParameterNodeProperty]
    public EncoderLUT LUT
    {
      get => _lut;
      set => ChangeProperty(ref _lut, value, "LUT");
    }

    SerialNumber _encoderSN;
    [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
    [System.ComponentModel.DisplayName("Encoder SN")]
    public SerialNumber SN
    {
      get { return _encoderSN; }
      set { ChangeProperty(ref _encoderSN, value, "SN"); }
    }

    private string _encoderType;
    [ParameterNodeProperty]
    public string EncoderType
    {
      get { return this._encoderType; }
      set { ChangeProperty(ref this._encoderType, value, "EncoderType"); }
    }

    /// <summary>
    /// Requires Core and LUT to be writeable and at least one of the three serial-number slots.
    /// </summary>
    public bool CanWrite { get { return Core.CanWrite && LUT.CanWrite && (SN.CanWriteSN1 || SN.CanWriteSN2 || SN.CanWriteSN3);  } }

    /// <summary>
    /// Enabled and EncoderType are not copied. CopyFrom is called on the existing parts, so
    /// references to Core, LUT or SN held elsewhere see the copied values.
    /// </summary>
    public override void CopyFrom(EncoderConfigurationBase src)
    {
      EncoderConfiguration sysConfig = src as EncoderConfiguration;
      if (sysConfig != null)
      {
        Core.CopyFrom(sysConfig.Core);
        LUT.CopyFrom(sysConfig.LUT);
        SN.CopyFrom(sysConfig.SN);
      }
    }
    /// <summary>
    /// Differs from CopyFrom only in that Core keeps its own target.
    /// </summary>
    public void CopyFromWOTarget(EncoderConfigurationBase src)
    {
      EncoderConfiguration sysConfig = src as EncoderConfiguration;
      if (sysConfig != null)
      {
        Core.CopyFromWOTarget(sysConfig.Core);
        LUT.CopyFrom(sysConfig.LUT);
        SN.CopyFrom(sysConfig.SN);
      }
    }

    /// <summary>
    /// Digit widths are orientation 1, max speed 2, resolution 2, LUT 1 and voltage 1, each
    /// zero-filled when missing. With EncoderType "AB-X" and options 1, 3, 12, 0 and 2 the result
    /// is "AB-1031202"; without a hyphen it is "1031202". Only the text before the first hyphen is
    /// kept.
    /// </summary>
    public override string ToString()
    {
      string[] vals = EncoderType?.Split('-') ?? new string[] { };
      if (vals.Length > 1)
      {
        return vals[0] + "-" + (Core?.Orientation?.Option.ToString("0") ?? "0")
        + (Core?.MaxSpeed?.Option.ToString("00") ?? "00")
        + (Core?.Resolution?.Option.ToString("00") ?? "00")
        + (LUT?.LUTOption?.Option.ToString("0") ?? "0")
        + (Core?.Voltage?.Option.ToString("0") ?? "0");
      }
      else
      {
        string EncoderID = (Core?.Orientation?.Option.ToString("0") ?? "0")
          + (Core?.MaxSpeed?.Option.ToString("00") ?? "00")
          + (Core?.Resolution?.Option.ToString("00") ?? "00")
          + (LUT?.LUTOption?.Option.ToString("0") ?? "0")
          + (Core?.Voltage?.Option.ToString("0") ?? "0");
        return EncoderID;
      }
    }

    /// <summary>
    /// Empty: the node is not applied, and GetConfig returns null.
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
