/*
 * Describes an encoder orientation as an integer value, a named set of address pairs used to read
 * it, and mask and set bytes marked IgnoreReadingNonExistant. A second class holds one such
 * address pair. Both are marked for parameter-node serialization and expose no public setters. The
 * orientation has only a private constructor, so ordinary code outside the class cannot create one
 * with new.
 */
using Quanorix.API.Communication;
using Quanorix.API.Definitions;
using csem.Serialization.ParameterNodes;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Quanorix.API.Hardware
{
    [ParameterNode(true, true, ParameterNode.Version.V2)]
    public class EncoderOrientation : IParameterNodeSerializable
    {
        private EncoderOrientation() { }

        [ParameterNodeProperty()]
        public int Value { get; private set; }

        [ParameterNodeProperty()]
        public Dictionary<string, EncoderOrientationReadAddress> Addresses { get; private set; }

        [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
        public byte Mask1 { get; private set; }
        [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
        public byte Mask2 { get; private set; }
        [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
        public byte Set1 { get; private set; }
        [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
        public byte Set2 { get; private set; }

        public ParameterNode GetConfig() { return null; }
        public void SetConfig(ParameterNode node) { }
    }

    [ParameterNode(true, true, ParameterNode.Version.V2)]
    public class EncoderOrientationReadAddress : IParameterNodeSerializable
    {
        private EncoderOrientationReadAddress() { }

        /// <summary>
        /// The only public way to build an address pair, since the parameterless constructor is
        /// private.
        /// </summary>
        public EncoderOrientationReadAddress(ushort ad1, ushort ad2)
        {
            Address1 = ad1;
            Address2 = ad2;
        }

        [ParameterNodeProperty()]
        public ushort Address1 { get; private set; }
        [ParameterNodeProperty()]
        public ushort Address2 { get; private set; }

        public ParameterNode GetConfig() { return null; }
        public void SetConfig(ParameterNode node) { }
    }
}
