/*
 * Voltage option whose code sets the supply voltage at construction: 3.3 for the V3V3 code, and
 * 5.0 for V5 and for the combined 0xFF code. Any other code leaves Voltage at 0.
 */
using System;
using csem.Serialization.ParameterNodes;

namespace Quanorix.API.Product
{
    [ParameterNode(true, true, ParameterNode.Version.V2)]
    public class VoltageOption : ConfigurationOption
    {
        internal enum CodeEnum
        {
            V3V3_AND_V5 = 0xFF,
            V3V3 = 51,
            V5 = 80,
        }

        [ParameterNodeProperty]
        public double Voltage { get; private set; }

        private VoltageOption() { }
        public VoltageOption(byte code, byte option) : base(code, option)
        {
            switch ((CodeEnum)code)
            {
                case CodeEnum.V3V3:
                    Voltage = 3.3;
                    break;
                case CodeEnum.V5:
                case CodeEnum.V3V3_AND_V5:
                    Voltage = 5.0;
                    break;
            }
        }

        public override string ToString()
        {
            return Option.ToString("0") + " - " + Description;
        }

        public override bool Equals(object obj)
        {
            if (obj is ConfigurationOption)
            {
                var other = obj as ConfigurationOption;
                // Any ConfigurationOption with equal Option, Code and Description matches, not
                // only a VoltageOption; hashing on Code alone stays consistent with this.
                return other.Option == Option && other.Code == Code && other.Description == Description;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return Code.GetHashCode();
        }
    }
}
