/*
 * Result types for encoder status and position reads. The status result extends the supply result
 * with a product code and type name that are set only inside the assembly. The multi-chip variant
 * extends the single position result with a list of positions and reference counters.
 */
using Quanorix.API.Communication;
using System;
using System.Collections.Generic;

namespace Quanorix.API.Results
{
  public class EncoderStatusResult : SupplyResult
  {
    public Product.ProductCode Code { get; internal set; }
    public string EncoderType { get; internal set; }

    public EncoderStatusResult() : base() { }
  }
  public class EncoderPositionResult : BaseResult
  {
    public EncoderPositionResult() { }
    public EncoderPositionResult(string message) : base(message) { }
    public EncoderPositionResult(Exception ex) : base(ex) { }
    public EncoderPositionResult(ErrorMessage errorMessage) : base(errorMessage) { }
    public int EncoderPosition { get; set; }
  }
  public class MultiEncoderPositionRefResult : EncoderPositionResult
  {
    private List<int> _multiEncoderPosition = new List<int>();
    public MultiEncoderPositionRefResult() { }
    public MultiEncoderPositionRefResult(EncoderPositionResult encPos)
    {
      // Seeds the list with the single position and copies its status and message; the error code,
      // exception and timestamp are not copied.
      MultiEncoderPosition.Add(encPos.EncoderPosition);
      Status = encPos.Status;
      Message = encPos.Message;
    }
    public List<int> MultiEncoderPosition
    {
      get => _multiEncoderPosition;
      set => _multiEncoderPosition = value;
    }
    public int ABCounterRef { get; set; }
    public short IndexCounterRef { get; set; }
  }
}
