/*
 * Holds an encoder type's orientations in a byte-keyed dictionary and finds one either by its key
 * or by its Value. Both lookups return null rather than throwing when nothing matches.
 */
using Quanorix.API.Communication;
using Quanorix.API.Database;
using Quanorix.API.Definitions;
using csem.Serialization.ParameterNodes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Quanorix.API.Hardware
{
    [ParameterNode(true, true, ParameterNode.Version.V2)]
    class EncoderType  :  IParameterNodeSerializable
    {
        private EncoderType() { }

        [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
        public string ID { get; private set; }

        /// <summary>
        /// Not marked for serialization, unlike the dictionary, and not set by either lookup.
        /// </summary>
        public EncoderOrientation Orientation { get; set; }

        /// <summary>
        /// Starts empty, so both lookups return null until entries are added.
        /// </summary>
        [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
        private Dictionary<byte, EncoderOrientation> _orientations { get; set; } = new Dictionary<byte, EncoderOrientation>();

        public EncoderOrientation GetEncoderOrientationFromKey(byte key)
        {
            if (this._orientations.ContainsKey(key))
                return this._orientations[key];
            else
                return null;
        }

        public EncoderOrientation GetEncoderOrientationFromValue(byte value)
        {
            // Linear scan in dictionary order that compares the byte against the int Value. The
            // first match is returned.
            foreach (EncoderOrientation o in this._orientations.Values)
            {
                if (o.Value == value)
                    return o;
            }
            return null;
        }

        public ParameterNode GetConfig() { return null; }
        public void SetConfig(ParameterNode node) { }
    }
}
