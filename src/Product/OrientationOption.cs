/*
 * A tap-setting configuration option built from a code and an option byte. Its description comes
 * from the matching OrientationOptionEnum member.
 */
using System;
using csem.Serialization.ParameterNodes;
using Quanorix.API.Definitions;

namespace Quanorix.API.Product
{
  /// <summary>
  /// Represents a tap setting in hardware/firmware, e.g. TF1
  /// </summary> 
  [ParameterNode(saveSettings: true, restoreSetNodeConfig: true, parameterNodeVersion: ParameterNode.Version.V2)]
  public class OrientationOption : ConfigurationOption
  {
    public OrientationOption() { }
    public OrientationOption(byte code, byte option)
      : base((Int16)code, option)
    {
      // The option byte, not the code, selects the enum member whose description is used.
      this.Description = ((OrientationOptionEnum)option).GetDescription();
    }
  }
}
