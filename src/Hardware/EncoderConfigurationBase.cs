/*
 * Shared base for encoder settings that can be stored in different places. It records the storage
 * location and derives from it whether the settings may be written, and leaves copying and
 * parameter-node conversion to subclasses.
 */
using Quanorix.API.Communication;
using Quanorix.API.Definitions;
using csem.DataBinding;
using csem.Serialization.ParameterNodes;
using System;
using System.Runtime.CompilerServices;

namespace Quanorix.API.Hardware
{
    [ParameterNode(true, true, ParameterNode.Version.V2)]
    public abstract class EncoderConfigurationBase : NotifyPropertyChanged, IParameterNodeSerializable
    {
        public abstract void CopyFrom(EncoderConfigurationBase src);

        [ParameterNodeProperty(IgnoreReadingNonExistant = true)]
        public ConfigurationLocation StorageLocation { get; private set; }

        protected EncoderConfigurationBase() : base(null) { }
        /// <summary>
        /// CanWrite becomes true only for FILE or RAM, and every other location leaves it false.
        /// The parameterless constructor also leaves it false.
        /// </summary>
        protected EncoderConfigurationBase(ConfigurationLocation loc) : base(null)
        {
            StorageLocation = loc;
            CanWrite = loc == ConfigurationLocation.FILE || loc == ConfigurationLocation.RAM;
        }
        public bool CanWrite { get; set; }
        public virtual void SetConfig(ParameterNode node) { }
        public virtual ParameterNode GetConfig() { return null; }
        /// <summary>
        /// Applies the same rule as the constructor. CanWrite stays publicly settable, so a later
        /// assignment can override the derived value.
        /// </summary>
        public void SetStorageLocation(ConfigurationLocation loc)
        {
            StorageLocation = loc;
            CanWrite = loc == ConfigurationLocation.FILE || loc == ConfigurationLocation.RAM;
        }
    }
}
