/*
 * Lists the port names found by a scan. The list constructor stores the caller's list, and failure
 * results leave the list empty.
 */
using Quanorix.API.Communication;
using System;
using System.Collections.Generic;

namespace Quanorix.API.Results
{
  public class PortScanResult : BaseResult
  {
    public List<string> Ports { get; set; } = new List<string>();
    public PortScanResult() { }
    public PortScanResult(List<string> ports)
    {
      Ports = ports;
    }
    public PortScanResult(ErrorMessage errorMessage) : base(errorMessage) { }
    public PortScanResult(Exception ex) : base(ex) { }

  }
}
