/*
 * Reports the measured supply voltage and current together with the voltage that was commanded,
 * and checks them against limits from global definitions. The commanded value starts as NaN, which
 * matches no case, so both checks return false until it is set.
 */
using Quanorix.API.Communication;
using Quanorix.API.Definitions;
using System;
using System.Runtime.ExceptionServices;

namespace Quanorix.API.Results
{
  public class SupplyResult : BaseResult
  {
    /// <summary>
    /// Command supply voltage. NaN equals still unknown voltate.
    /// </summary>
    public double CommandedSupplyVoltage { get; set; } = double.NaN;
    public SupplyResult() { }
    public SupplyResult(string message) : base(message) { }
    public SupplyResult(ErrorMessage errorMessage) : base(errorMessage) { }
    public SupplyResult(Exception ex) : base(ex) { }
    public double SupplyVoltage { get; set; }
    public double SupplyCurrent { get; set; }
    public BobEnum ConnectedBoB { get; set; }
    public bool IsOK
    {
      get
      {
        // A switch on a double matches exact values only, so a commanded 3.2999 falls to default
        // and reads as not OK. The 5.0, 3.3 and 2.0 cases use the VDD2V limits, and only 3.0 uses
        // the VDD3V limits. All bounds are strict.
        switch (CommandedSupplyVoltage)
        {
          case 5.0:
            return SupplyVoltage > GlobalDefinitions.VDD2V_MIN_VOLTAGE
              && SupplyVoltage < GlobalDefinitions.VDD2V_MAX_VOLTAGE
              && SupplyCurrent < GlobalDefinitions.MAX_CURRENT
              && SupplyCurrent > GlobalDefinitions.MIN_CURRENT;
          case 3.3:
            return SupplyVoltage > GlobalDefinitions.VDD2V_MIN_VOLTAGE
              && SupplyVoltage < GlobalDefinitions.VDD2V_MAX_VOLTAGE
              && SupplyCurrent < GlobalDefinitions.MAX_CURRENT
              && SupplyCurrent > GlobalDefinitions.MIN_CURRENT;
          case 3.0:
            return SupplyVoltage > GlobalDefinitions.VDD3V_MIN_VOLTAGE
              && SupplyVoltage < GlobalDefinitions.VDD3V_MAX_VOLTAGE
              && SupplyCurrent < GlobalDefinitions.MAX_CURRENT
              && SupplyCurrent > GlobalDefinitions.MIN_CURRENT;
          case 2.0:
            return SupplyVoltage > GlobalDefinitions.VDD2V_MIN_VOLTAGE
              && SupplyVoltage < GlobalDefinitions.VDD2V_MAX_VOLTAGE
              && SupplyCurrent < GlobalDefinitions.MAX_CURRENT
              && SupplyCurrent > GlobalDefinitions.MIN_CURRENT;
          default:
            return false;
        }
      }
    }
    public bool CurrentLow
    {
      get
      {
        // Every known commanded voltage uses the same minimum-current test, while an unknown or
        // NaN commanded voltage reports false rather than low.
        switch (CommandedSupplyVoltage)
        {
          case 5.0:
            return SupplyCurrent < GlobalDefinitions.MIN_CURRENT;
          case 3.3:
            return SupplyCurrent < GlobalDefinitions.MIN_CURRENT;
          case 3.0:
            return SupplyCurrent < GlobalDefinitions.MIN_CURRENT;
          case 2.0:
            return SupplyCurrent < GlobalDefinitions.MIN_CURRENT;
          default:
            return false;
        }
      }
    }
  }
}
