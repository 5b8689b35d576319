/*
 * Identifies a programmable product by hardware type, hardware interface, firmware type and
 * firmware version, given either as raw bytes or as enum values.
 */
namespace Quanorix.API.PicProduct
{
    public class PicProductCode
    {
        public HwTypeEnum HwType { get; private set; }
        public HwIfTypeEnum HwIfType { get; private set; }
        public FwTypeEnum FwType { get; private set; }
        public byte FwVersion { get; private set; }

        public PicProductCode(byte picProductHwType, byte picProductHwIfType, byte picProductFwType, byte picProductFwVersion)
        {
            // The cast accepts any byte, including values with no named enum member.
            HwType = (HwTypeEnum)picProductHwType;
            HwIfType = (HwIfTypeEnum)picProductHwIfType;
            FwType = (FwTypeEnum)picProductFwType;
            FwVersion = picProductFwVersion;
        }

        public PicProductCode(HwTypeEnum picProductHwType, HwIfTypeEnum picProductHwIfType, FwTypeEnum picProductFwType, byte picProductFwVersion)
        {
            HwType = picProductHwType;
            HwIfType = picProductHwIfType;
            FwType = picProductFwType;
            FwVersion = picProductFwVersion;
        }

        public override string ToString()
        {
            // Each part is padded to three digits, so types 1, 2, 3 and version 14 give
            // "001-002-003-014".
            return string.Format("{0:D3}-{1:D3}-{2:D3}-{3:D3}", (int)HwType, (int)HwIfType, (int)FwType, FwVersion);
        }

        public override bool Equals(object obj)
        {
            if (obj is PicProductCode)
            {
                PicProductCode other = obj as PicProductCode;
                // FwVersion is left out, so codes that differ only in firmware version are equal;
                // GetHashCode also ignores it, which keeps the two consistent.
                return other.HwType == HwType && other.HwIfType == HwIfType && other.FwType == FwType;
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            return this.HwType.GetHashCode() ^ this.HwIfType.GetHashCode() ^ this.FwType.GetHashCode();
        }
    }
}
