// Stand-in for the csem framework's parameter-node serialization surface (an outside library that
// no registry serves): only the types and members the project names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace csem.Serialization.ParameterNodes
{
    /// <summary>A node of a serialized configuration tree.</summary>
    public class ParameterNode
    {
        public enum Version { V1, V2 }

        private static readonly HashSet<Type> _serializableTypes = new HashSet<Type>();

        /// <summary>Registers every type of the assembly that carries a ParameterNodeAttribute; returns how many.</summary>
        public static int RegisterAllSerializableTypes(Assembly assembly)
        {
            var types = assembly.GetTypes().Where(t => t.IsDefined(typeof(ParameterNodeAttribute), false)).ToList();
            lock (_serializableTypes)
                types.ForEach(t => _serializableTypes.Add(t));
            return types.Count;
        }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class ParameterNodeAttribute : Attribute
    {
        public ParameterNodeAttribute() { }
        public ParameterNodeAttribute(bool saveSettings, bool restoreSetNodeConfig, ParameterNode.Version parameterNodeVersion = ParameterNode.Version.V1)
        {
            SaveSettings = saveSettings;
            RestoreSetNodeConfig = restoreSetNodeConfig;
            ParameterNodeVersion = parameterNodeVersion;
        }
        public bool SaveSettings { get; }
        public bool RestoreSetNodeConfig { get; }
        public ParameterNode.Version ParameterNodeVersion { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ParameterNodePropertyAttribute : Attribute
    {
        public bool IgnoreReadingNonExistant { get; set; }
    }

    public interface IParameterNodeSerializable
    {
        ParameterNode GetConfig();
        void SetConfig(ParameterNode node);
    }

    public interface IParameterNode { }
}
