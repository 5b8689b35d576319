/*
 * Resolution option that carries a MaxBB limit and a chip version. It derives CPP and IndexPulses
 * from its option number and formats itself through the attached Target when one is set.
 */
using System;
using csem.DataBinding;
using csem.Serialization.ParameterNodes;
using Quanorix.API.Definitions;
using Quanorix.API.Hardware;

namespace Quanorix.API.Product
{
    [ParameterNode(true, true, ParameterNode.Version.V2)]
    public class ResolutionOption : ConfigurationOption
    {
        private ChipVersion _chipVersion;

        [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
        private ChipVersion ChipVersion { get { return _chipVersion; } set { _chipVersion = value; } }

        [ParameterNodeProperty]
        public short MaxBB { get; private set; }

        public Target Target { get; set; }

        public int CPP
        {
            get
            {
                // Option 5 gives 2^3 = 8, while options 0 to 2 give 1.
                if (Option > 2) { return (int)Math.Pow(2, Option - 2); }
                else { return 1; }
            }
        }

        public int IndexPulses
        {
            get
            {
                // Applies only above option 10 and for chip versions ordered before V3A: option 12
                // gives 2^2 = 4, and all other cases give 1.
                if (Option > 10 && (int)_chipVersion < (int)ChipVersion.V3A) { return (int)Math.Pow(2, Option - 10); }
                else { return 1; }
            }
        }


        /// <summary>
        /// Parameterless constructor for deserialization, which sets the chip version from its
        /// node; a node saved without one leaves its default value.
        /// </summary>
        private ResolutionOption() { }
        public ResolutionOption(byte code, byte option, short maxBB, ChipVersion chipVersion) : base(code, option) { MaxBB = maxBB; _chipVersion = chipVersion; }

        public override string ToString()
        {
            // Product.ActiveTarget sets Target; without one, the base formatting is used.
            if (Target == null)
            {
                return base.ToString();
            }
            else
            {
                return Target.GetResolutionString(Option);
            }

        }
    }
}
