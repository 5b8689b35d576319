namespace Quanorix.API.PicProduct
{
    /// <summary>
    /// Hardware type for new pic firmware.
    /// </summary>
    public enum HwTypeEnum
    {
        /// <summary>
        /// Hardware codes differ from FwTypeEnum codes (AP96xx is 0x4 here, while AP9600 is 0x3
        /// there), so do not cast one enum to the other.
        /// </summary>
        AP92xx = 0x2,
        AP96xx = 0x4,
    }
    /// <summary>
    /// Hardware Firmware
    /// </summary>
    public enum FwTypeEnum
    {
        /// <summary>
        /// Firmware codes are numbered independently of HwTypeEnum.
        /// </summary>
        AP9200 = 0x2,
        AP9600 = 0x3
    }

    /// <summary>
    /// Pic product protocol type. (i.e SSI or SPI)
    /// </summary>
    public enum HwIfTypeEnum
    {
        /// <summary>
        /// Values start at 1, so zero is not a valid interface type.
        /// </summary>
        SSI = 1,
        /// <summary>
        /// This value is read-only and cannot be set.
        /// </summary>
        SPI_ReadOnly = 2, //Cannot set this
        UART = 3,
        SPI = 4,
        BISS = 5,
        ABI = 6,
        SSI_NO_RS422 = 7,
    }
}
