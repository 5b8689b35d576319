/*
 * Outcome of reading one parameter, pairing a 16-bit address with its 16-bit value on top of the
 * base status fields.
 */
using Quanorix.API.Communication;
using System;

namespace Quanorix.API.Results
{
  public class ReadParameterResult : BaseResult
  {
    public ReadParameterResult() { }
    public ReadParameterResult(string message) : base(message) { }
    public ReadParameterResult(Exception ex) : base(ex) { }
    public ReadParameterResult(ErrorMessage errorMessage) : base(errorMessage) { }
    public ushort Address { get; set; }
    public ushort Value { get; set; }
  }
}
