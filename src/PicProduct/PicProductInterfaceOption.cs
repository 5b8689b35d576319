using Quanorix.API.Hardware;
using Quanorix.API.Product;

namespace Quanorix.API.PicProduct
{
    /// <summary>
    /// The interface configuration represents one possible hardware interface of a PIC product
    /// </summary>
    public class PicProductInterfaceOption : ConfigurationOption
    {
        public PicProductInterfaceOption()
        {
            // Without an active product or product code, Option falls back to 0 and Description to
            // an empty string.
            Option = (byte?)EncoderManager.Instance.ActivePicProduct?.Code?.HwIfType ?? 0;
            Description = EncoderManager.Instance.ActivePicProduct?.Code?.HwIfType.ToString() ?? "";
        }
    }
}
