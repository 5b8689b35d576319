/*
 * Outcome of an electrical test, holding measured pin frequencies in a list whose positions map to
 * A, B and index for two channels.
 */
using Quanorix.API.Communication;
using System;
using System.Collections.Generic;

namespace Quanorix.API.Results
{
  public class ElectricalTestResult : BaseResult
  {
    private List<double> _pinFrequencies = new List<double>();

    public ElectricalTestResult() { }
    public ElectricalTestResult(string message) : base(message) { }
    public ElectricalTestResult(ErrorMessage errorMessage) : base(errorMessage) { }
    public ElectricalTestResult(Exception ex) : base(ex) { }
    public ElectricalTestResult(List<double> pinFreq)
    {
      // The caller's list is stored as given, and the getters below read positions 0 to 5 in the
      // order A1, B1, I1, A2, B2, I2.
      _pinFrequencies = pinFreq;
    }
    public double FreqA1 { get { return _pinFrequencies[0]; } }
    public double FreqB1 { get { return _pinFrequencies[1]; } }
    public double FreqI1 { get { return _pinFrequencies[2]; } }
    public double FreqA2 { get { return _pinFrequencies[3]; } }
    public double FreqB2 { get { return _pinFrequencies[4]; } }
    public double FreqI2 { get { return _pinFrequencies[5]; } }
  }
}
