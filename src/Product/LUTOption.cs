/*
 * Provides named lookup-table options as factory properties, each of which returns a new instance.
 * The single-argument constructor uses the code as the option number too, so Default has code 9
 * and option 9. Zero and Undefined share code 0xFF and differ only in option, 0 versus 255, so
 * they compare unequal.
 */
using csem.Serialization.ParameterNodes;

namespace Quanorix.API.Product
{
  [ParameterNode(true, true)]
  public class LUTOption : ConfigurationOption
  {
    private LUTOption() { }
    internal LUTOption(byte code, byte option) : base(code, option) { }
    internal LUTOption(byte code) : base(code, code) { }
    public static LUTOption Zero { get => new LUTOption(0xFF, 0); }
    public static LUTOption AccordingScaleAG300 { get => new LUTOption(0x01); }
    public static LUTOption AccordingScaleAG100 { get => new LUTOption(0x02); }
    public static LUTOption AccordingScaleAG500 { get => new LUTOption(0x03); }
    public static LUTOption AccordingScaleRot180AG300 { get => new LUTOption(0x04); }
    public static LUTOption AccordingScaleRot180AG100 { get => new LUTOption(0x05); }
    public static LUTOption AccordingScaleRot180AG500 { get => new LUTOption(0x06); }
    public static LUTOption Default { get => new LUTOption(0x09); }
    public static LUTOption Custom { get => new LUTOption(0x08); }
    public static LUTOption Undefined { get => new LUTOption(0xFF); }
  }
}
