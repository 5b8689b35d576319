/*
 * Extends the counter result with reference values for both counters, and records failures the
 * same way as its base.
 */
using Quanorix.API.Communication;
using System;

namespace Quanorix.API.Results
{
  public class CounterRefResult : CounterResult
  {
    public CounterRefResult() { }
    public CounterRefResult(Exception ex) : base(ex) { }
    public CounterRefResult(string message) : base(message) { }
    public CounterRefResult(ErrorMessage errorMessage) : base(errorMessage) { }

    /// <summary>
    /// A/B-Counter reference value.
    /// </summary>
    public int ABCounterRef { get; set; }

    /// <summary>
    /// Index-Counter reference value.
    /// </summary>
    public short IndexCounterRef { get; set; }
  }
}
