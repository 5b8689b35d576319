/*
 * Results for firmware and mode queries: a PIC product code built from four hardware and firmware
 * bytes, a firmware string with a booster voltage, and an init mode result that extends the supply
 * result with single-chip, turbo and PIC module flags.
 */
using Quanorix.API.Communication;
using Quanorix.API.Definitions;
using Quanorix.API.Hardware;
using Quanorix.API.PicProduct;
using System;

namespace Quanorix.API.Results
{
  public class PicProductFWResult : BaseResult
  {
    public PicProductFWResult(byte hwType, byte hwIfType, byte fwType, byte fwVersion)
    {
      Code = new PicProductCode(hwType, hwIfType, fwType, fwVersion);
    }
    public PicProductCode Code { get; private set; }
  }
  public class FirmwareResult : BaseResult
  {
    /// <summary>
    /// Stays "Not available" for failures and for the default constructor.
    /// </summary>
    public string Firmware { get; set; } = "Not available";
    public FirmwareResult() : base() { }
    public FirmwareResult(string firmware) : base()
    {
      Firmware = firmware;
    }
    public FirmwareResult(Exception ex) : base(ex) { }
    public FirmwareResult(ErrorMessage errorMessage) : base(errorMessage) { }

    public double BoosterVoltage { get; set; } = 0;
    /// <summary>
    /// Shown with two decimals, e.g. 12.3 displays as "12.30 V".
    /// </summary>
    public string VoltageString { get { return string.Format("{0:0.00} V", BoosterVoltage); } }
  }
  public class InitModeResult : SupplyResult
  {
    public bool IsSingleChip { get; set; } = true;
    public bool IsTurbo { get; set; }
    public bool IsPicModule { get; set; }
    public InitModeResult() { }
    public InitModeResult(SupplyResult supRes)
    {
      // Copies only status, voltages, current and message; the commanded voltage, error code and
      // ConnectedBoB keep their defaults.
      Status = supRes.Status;
      SupplyVoltage = supRes.SupplyVoltage;
      SupplyCurrent = supRes.SupplyCurrent;
      Message = supRes.Message;
    }
    public InitModeResult(string message) : base(message) { }
    public InitModeResult(ErrorMessage errorMessage) : base(errorMessage) { }
    public InitModeResult(Exception ex) : base(ex) { }
  }
}
