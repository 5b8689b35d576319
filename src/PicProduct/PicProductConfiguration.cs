/*
 * Holds a PIC product's register parameters, each a name, an address and a 16-bit value. The list
 * constructor pulls the serial-number and LUT-option entries out and keeps only their addresses.
 * The other entries can be found by name or by address, written out as a hex dump, or copied from
 * another configuration.
 */
using csem.Serialization.ParameterNodes;
using Quanorix.API.Definitions;
using Quanorix.API.Hardware;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Quanorix.API.PicProduct
{
    [ParameterNodeAttribute(true, true, ParameterNode.Version.V2)]
    public class PicProductConfiguration : EncoderConfigurationBase
    {


        private PicProductConfiguration() { }


        public PicProductConfiguration(ConfigurationLocation loc) : base(loc) { }
        /// <summary>
        /// Any name containing "SN" or "LUTOption" is kept out of Params; of those, only names
        /// containing SN1, SN2, SN3 or LUTOption store their Index, cast to ushort. Other "SN"
        /// names are dropped, and if two entries match the same key, the later one wins.
        /// </summary>
        public PicProductConfiguration(ConfigurationLocation loc, List<PicProductParam> paramlist) : base(loc)
        {
            foreach (PicProductParam param in paramlist)

            {
                // identify special cases as they are globally important, add rest to regular list
                if (!param.Name.Contains("SN") && !param.Name.Contains("LUTOption"))
                    Params.Add(param);
                else
                {
                    if (param.Name.Contains("SN1"))
                        AddrSN1 = (ushort)param.Index;
                    if (param.Name.Contains("SN2"))
                        AddrSN2 = (ushort)param.Index;
                    if (param.Name.Contains("SN3"))
                        AddrSN3 = (ushort)param.Index;
                    if (param.Name.Contains("LUTOption"))
                        AddrLUTOption = (ushort)param.Index;
                }
            }

        }


        private List<PicProductParam> _params = new List<PicProductParam>();
        [ParameterNodePropertyAttribute]
        public List<PicProductParam> Params
        {
            get { return _params; }
            set
            {
                ChangeProperty(ref _params, value);
            }
        }
        #region inconclusive

        public ushort AddrLUTOption { get; private set; }
        public ushort AddrSN1 { get; private set; }
        public ushort AddrSN2 { get; private set; }
        public ushort AddrSN3 { get; private set; }
        #endregion


        /// <summary>
        /// Expects src to be a PicProductConfiguration, and replaces this list's contents with the
        /// same PicProductParam objects, so both configurations share those instances.
        /// </summary>
        public override void CopyFrom(EncoderConfigurationBase src)
        {
            var pcsrc = src as PicProductConfiguration;
            Params.Clear();
            Params.AddRange(pcsrc.Params);
            #region inconclusive

            AddrLUTOption = pcsrc.AddrLUTOption;
            AddrSN1 = pcsrc.AddrSN1;
            AddrSN2 = pcsrc.AddrSN2;
            AddrSN3 = pcsrc.AddrSN3;
            #endregion
        }
        /// <summary>
        /// Builds one line per parameter with the address and value as hex, padded to at least four
        /// digits; for example, Index 5 and Value 300 give "0x0005\t0x012C\n".
        /// </summary>
        public string CreateDumpString()
        {
            string ret = string.Empty;
            foreach (var param in Params)
            {
                ret += string.Format("0x{0:X4}\t0x{1:X4}\n", param.Index, param.Value);
            }
            return ret;
        }

        /// <summary>
        /// Matches by substring and returns the first entry in list order, so "SN" would also match
        /// a name such as "SN10". Throws if nothing matches.
        /// </summary>
        public PicProductParam GetParam(string name)
        {
            PicProductParam param = Params.Find(x => x.Name.Contains(name));
            if (param == null)
            {
                throw new System.Exception("The parameter $" + name + " is not found in the current product");
            }
            return param;
        }
        public PicProductParam GetParam(int addr)
        {
            PicProductParam param = Params.Find(x => x.Index == addr);
            if (param == null)
            {
                throw new System.Exception(string.Format("The parameter with address ${0} is not found in the current product", addr));
            }
            return param;
        }

        public override void SetConfig(ParameterNode node)
        {

        }


        public override ParameterNode GetConfig()
        {
            return null;
        }
    }
}
