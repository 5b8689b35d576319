/*
 * Outcome of a counter read, holding an A/B counter as int and an index counter as short alongside
 * the base status and message.
 */
using Quanorix.API.Communication;
using System;

namespace Quanorix.API.Results
{
  public class CounterResult : BaseResult
  {
    public CounterResult() { }
    public CounterResult(Exception ex) : base(ex) { }
    public CounterResult(string message) : base(message) { }
    public CounterResult(ErrorMessage errorMessage) : base(errorMessage) { }

    /// <summary>
    /// A/B-Counter value.
    /// </summary>
    public int ABCounter { get; set; }

    /// <summary>
    /// Index-Counter value.
    /// </summary>
    public short IndexCounter { get; set; }
  }
}
