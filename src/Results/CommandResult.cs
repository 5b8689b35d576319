/*
 * Result of a command that returns no data; each constructor only forwards to the base result.
 */
using Quanorix.API.Communication;
using System;

namespace Quanorix.API.Results
{
  public class CommandResult : BaseResult
  {
    public CommandResult() { }
    public CommandResult(string message) : base(message) { }
    public CommandResult(Exception ex) : base(ex) { }
    public CommandResult(ErrorMessage errorMessage) : base(errorMessage) { }
  }
}
