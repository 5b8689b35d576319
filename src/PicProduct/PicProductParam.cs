/*
 * Describes one product register: a fixed name and integer address, and a 16-bit value that can be
 * changed after construction. Its two serialization methods are empty.
 */
using csem.Serialization.ParameterNodes;

namespace Quanorix.API.PicProduct
{
    [ParameterNodeAttribute(true, true, ParameterNode.Version.V2)]
    public class PicProductParam : IParameterNodeSerializable
    {
        [ParameterNodeProperty()]
        public string Name { get; private set; }
        [ParameterNodeProperty()]
        public int Index { get; private set; }
        [ParameterNodeProperty()]
        public ushort Value { get; set; }
        public PicProductParam(string name, int index, ushort value = 0)
        {
            Name = name;
            Index = index;
            Value = value;
        }

        private PicProductParam() { }


        #region IParameterNode Members

        public void SetConfig(ParameterNode node)
        {

        }


        public ParameterNode GetConfig()
        {
            return null;
        }

        #endregion
    }
}
