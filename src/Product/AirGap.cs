using Quanorix.API.Database;
using Quanorix.API.Definitions;
using Quanorix.API.Exceptions;
using Quanorix.API.Hardware;
using System;
using System.Data;
using System.Globalization;

namespace Quanorix.API.Product
{
  /// <summary>
	/// Handles the air gap calculation parameters and stores the information when loaded from database.
	/// </summary>
	/// <remarks>When ParamsLoaded is true the parameters are valid and can be used.
	/// This class is also in charge of the 0770h adjustement when working air gap is changed.</remarks>
	public class AirGap
  {
    public AirGap() { }
    public bool ParamsLoaded { get; set; }

    /// <summary>
    /// All three ratios must be non-zero as well as loaded; a zero row value is treated as not
    /// usable.
    /// </summary>
    public bool ParamsValid
    {
      get => ParamsLoaded && (_mult_ratio != 0) && (_sum_ratio != 0) && (_sum_0770 != 0);
    }
    private double _mult_ratio;
    private double _sum_ratio;
    private double _sum_0770;

    /// <summary>
    /// Selects and alocates the parameters from database for target type and period value.
    /// </summary>
    /// <param name="targetType">Type of the target: Scale or Codewheel.</param>
    /// <param name="periodValue">Investigated period value.</param>
    public void ParamsFromDb(Type targetType, double periodValue)
    {
      // An unknown target type keeps 0, which matches neither scale nor codewheel rows.
      int tarType = 0;
      if (targetType.Equals(typeof(Scale)))
        tarType = 1;
      else if (targetType.Equals(typeof(Codewheel)))
        tarType = 2;

      // The period is formatted with the invariant culture so the decimal separator is always a
      // point, e.g. 0.5 rather than "0,5". Without a matching row the previous parameters and
      // ParamsLoaded stay unchanged.
      DataRow row = ProductDatabase.Instance.SelectFirst("* FROM TargetAirGap WHERE TargetTypeID = " + tarType + " AND PeriodValue = " + periodValue.ToString(CultureInfo.InvariantCulture));
      if (row != null)
      {
        _mult_ratio = DatabaseConnector.GetRowValue<double>(row, "mult_ratio");
        _sum_ratio = DatabaseConnector.GetRowValue<double>(row, "sum_ratio");
        _sum_0770 = DatabaseConnector.GetRowValue<double>(row, "sum_0770");
        ParamsLoaded = true;
      }
    }

    /// <summary>
    /// Logarithmic model: air gap = mult_ratio * ln(ratio) + sum_ratio. A ratio of 1 returns
    /// sum_ratio; a ratio of zero or below gives -Infinity or NaN.
    /// </summary>
    public double AirGapFromRatio(double ratio)
    {
      return _mult_ratio * Math.Log(ratio) + _sum_ratio;
    }

    /// <summary>
    /// Scales the register value by (ln(new) + sum_0770) / (ln(initial) + sum_0770); equal air gaps
    /// return the initial value unchanged.
    /// </summary>
    public double Adjust0770FromAirGap(double initial0770, double initialAirGap, double newAirGap)
    {
      return initial0770 * (Math.Log(newAirGap) + _sum_0770) / (Math.Log(initialAirGap) + _sum_0770);
    }

    /// <summary>
    /// Converts back 0x86h and 0x85d register values to coilMode
    /// </summary>
    /// <param name="acCfg5">Value of 0x86</param>
    /// <param name="acCfg6">value of 0x85</param>
    /// <returns>Coil mode: 0-1-10-11-14-15</returns>
    public static int regsToCM(byte acCfg5, byte acCfg6)
    {
      return (acCfg5 & 0b11) | ((acCfg6 & 0b11) << 2);
    }
    public enum CoilTapSelectionEnum { C0_7 = 0, C7_0 = 1 }
    /// <summary>
    /// Converts back polarity of coil taps to 0x86 and 0x85 values
    /// </summary>
    /// <param name="coilMode">Coil mode register value edditionate 0x86 and 0x85 values</param>
    /// <param name="selCoilTaps">Selected combination of coil taps</param>
    /// <returns>value of 2 bytes: acf_cfg5 - 0x86, acf_cfg6 - 0x85</returns>
    public static byte[] setTaps_0770(int coilMode, CoilTapSelectionEnum selCoilTaps, ChipVersion chipVersion)
    {
      // Chip versions v100 and v130 use the alternate tap table below.
      bool isV100OrV130 = chipVersion == ChipVersion.v100 || chipVersion == ChipVersion.v130;

      // Each tap value takes 3 bits in the register byte.
      byte[] taps = new byte[] { 0, 0, 0, 0 }; // Bits for C1, C2, C3, C4 respectively

      byte[][] mytaps = new byte[][] { new byte[] { 0, 7, 7, 0 }, new byte[] { 7, 0, 0, 7 }, new byte[] { 0, 0, 7, 7 }, new byte[] { 7, 7, 0, 0 } };
      if (isV100OrV130)
        mytaps = new byte[][] { new byte[] { 0, 7, 0, 7 }, new byte[] { 7, 0, 7, 0 }, new byte[] { 0, 0, 7, 7 }, new byte[] { 7, 7, 0, 0 } };

      // Only 4-bit modes are accepted; any larger value throws.
      switch (coilMode)
      {
        case 0b0000:
        case 0b0001:
        case 0b1010:
        case 0b1011:
        case 0b1110:
        case 0b1111:
          taps = selCoilTaps == CoilTapSelectionEnum.C0_7 ? mytaps[0] : mytaps[1];
          break;


        case 0b0010:
        case 0b0011:
        case 0b0100:
        case 0b0101:
        case 0b0110:
        case 0b0111:
        case 0b1000:
        case 0b1001:
        case 0b1100:
        case 0b1101:
          taps = selCoilTaps == CoilTapSelectionEnum.C0_7 ? mytaps[2] : mytaps[3];
          break;

        default:
          throw new AssistException($"Invalid coil mode ({coilMode}) for tap selection");
      }
      // Layout per byte: second tap in bits 5-7, first tap in bits 2-4, two mode bits in bits 0-1.
      // E.g. taps 0,7 and mode 0b01 give 0b11100001 = 0xE1.
      byte valFC = (byte)((taps[1] << 5) + (taps[0] << 2) + (coilMode & 0b11));
      // The upper two mode bits go into the second byte, so regsToCM on the result gives the mode
      // back.
      byte valF2 = (byte)((taps[3] << 5) + (taps[2] << 2) + ((coilMode >> 2) & 0b11));
      return new byte[] { valFC, valF2 };
    }
  }
}
