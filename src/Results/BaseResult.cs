/*
 * Common outcome record for API operations, holding a timestamp, message, status, error code and
 * optional exception. The default constructor leaves status and code at their defaults, and the
 * other constructors mark the result as failed.
 */
using csem.Extensions;
using Quanorix.API.Communication;
using Quanorix.API.Definitions;
using System;
using System.ComponentModel;

namespace Quanorix.API.Results
{
  public class BaseResult
  {
    [Browsable(false)]
    public DateTime TimeStamp { get; set; } = DateTime.Now;
    public string Message { get; set; } = string.Empty;
    public BaseResult() { }
    protected BaseResult(string message)
    {
      Message = message;
      ErrorCode = (int)ErrorMessage.CUSTOM;
      Status = ResultStatus.Failed;
    }
    protected BaseResult(ErrorMessage error)
    {
      // The message comes from the enum's description text, and the code comes from the enum's
      // numeric value.
      Message = error.ToDescriptionString();
      ErrorCode = (int)error;
      Status = ResultStatus.Failed;
    }
    protected BaseResult(Exception ex)
    {
      Exception = ex;
      // Exceptions get their own status instead of Failed, along with the EXCEPTION code.
      Status = ResultStatus.Exception;
      ErrorCode = (int)ErrorMessage.EXCEPTION;
      Message = ex.Message;
    }
    public ResultStatus Status { get; set; }
    public Exception Exception { get; set; }
    public int ErrorCode { get; set; }
  }
}
