/*
 * Holds four integer settings of an interpolation factor as properties marked for parameter-node
 * serialization; outside code can read them but only the class itself can assign them, and
 * GetConfig returns null while SetConfig ignores its node.
 */
using Quanorix.API.Communication;
using Quanorix.API.Definitions;
using csem.Log;
using csem.Serialization.ParameterNodes;
using System;
using System.Runtime.CompilerServices;

namespace Quanorix.API.Hardware
{
    [ParameterNode(true, true, ParameterNode.Version.V2)]
    public class EncoderInterpolationFactor : IParameterNodeSerializable
    {
        [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
        public int Bits { get; private set; }
        [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
        public int ABPulses { get; private set; }
        [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
        public int IndexPulses { get; private set; }
        [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
        public int Code { get; private set; }

        public ParameterNode GetConfig() { return null; }
        public void SetConfig(ParameterNode node) { }
    }
}
