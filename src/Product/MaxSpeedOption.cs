/*
 * A configuration option that carries a maximum frequency and a MaxCC byte, and hands its display
 * text to an attached target.
 */
using csem.Serialization.ParameterNodes;

namespace Quanorix.API.Product
{
  [ParameterNode(true, true)]
  public class MaxSpeedOption : ConfigurationOption
  {
    [ParameterNodeProperty]
    public double MaxFrequency { get; set; }
    [ParameterNodeProperty]
    public byte MaxCC { get; set; }
    public Target Target { get; set; }
    public MaxSpeedOption() { }
    public MaxSpeedOption(byte code, byte option, double maxFreq, byte maxCC)
      : base(code, option)
    {
      MaxFrequency = maxFreq;
      MaxCC = maxCC;
    }
    public override string ToString()
    {
      // A zero frequency is labelled legacy, a missing target falls back to the base text, and
      // otherwise the target formats the speed from the option and the frequency.
      if (MaxFrequency == 0)
        return string.Format("{0} - Legacy", Option);
      if (Target == null)
        return base.ToString();
      return Target.GetMaxSpeedString(Option, MaxFrequency);
    }
  }
}
