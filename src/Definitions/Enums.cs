using System.ComponentModel;

namespace Quanorix.API.Definitions
{
    /// <summary>
    /// Enum for defining GUI columns
    /// </summary>
    public enum ConfigurationEnum
    {
        /// <summary>
        /// Values are implicit (A=0 to E=4), so the declaration order fixes each column's number.
        /// </summary>
        [Description("Orientation")]
        A,
        [Description("Max. speed")]
        BB,
        [Description("Resolution")]
        CC,
        [Description("LUT")]
        D,
        [Description("Voltage")]
        E
    }


    /// <summary>
    /// Enum for specifying  orientation option
    /// </summary>
    public enum OrientationOptionEnum
    {
        /// <summary>
        /// Values run 0x3 to 0x9 and are not contiguous, so they cannot be used as array indexes.
        /// </summary>
        [Description("0 deg")]
        ORIENTATION_3 = 0x3,
        [Description("90 deg")]
        ORIENTATION_4 = 0x4,
        [Description("180 deg")]
        ORIENTATION_5 = 0x5,
        [Description("270 deg")]
        ORIENTATION_6 = 0x6,
        /// <summary>
        /// Rotated orientations have their own codes rather than being added to the plain ones.
        /// </summary>
        [Description("0 deg, sensor 180° rotated with respect to codewheel")]
        ORIENTATION_7 = 0x7,
        [Description("180 deg, sensor 180° rotated with respect to codewheel")]
        ORIENTATION_9 = 0x9,
        // Orientation codes that select the tap pair (MemoryMapping.TapsPresent); values assumed.
        TF2 = 0x12,
        TF3 = 0x13,
        TF4 = 0x14,
        TF6 = 0x16,
        TF8 = 0x18,
        TF9 = 0x19,
    }

    /// <summary>
    /// Enum for specifying  air gap
    /// </summary>
    public enum AirGapRangeEnum
    {
        /// <summary>
        /// UNKNOWN is zero and therefore the default when no air gap is set.
        /// </summary>
        UNKNOWN = 0x0,
        R100UM = 0x1,
        R300UM = 0x2,
        R500UM = 0x3
    }


    /// <summary>
    /// Enum for specifying  measurement mode
    /// </summary>
    public enum MeasurementModeEnum
    {
        /// <summary>
        /// DAQ is zero and therefore the default mode.
        /// </summary>
        [Description("Raw DAQ values are returned.")]
        DAQ = 0x0,
        [Description("Polling counter values from interface board.")]
        NORMAL = 0x1,
        [Description("Counter updates are triggered from encoder.")]
        TRIGGERED = 0x2
    }


    /// <summary>
    /// Indicator of target type
    /// </summary>
    public enum TargetTypeEnum
    {
        /// <summary>
        /// SCALE is measured in um, while CODEWHEEL and GEAR share degrees.
        /// </summary>
        [Description("um")]
        SCALE = 0x1,
        [Description("°")]
        CODEWHEEL = 0x2,
        [Description("°")]
        GEAR = 0x3
    }
    /// <summary>
    /// Enum for specifying location of parameters
    /// </summary>
    public enum ConfigurationLocation
    {
        /// <summary>
        /// UNDEFINED is zero and therefore the default location.
        /// </summary>
        UNDEFINED = 0x0,
        RAM = 0x1,
        OTP = 0x2,
        FIRST_CHOICE = 0x3,
        FILE = 0x4
    }

    /// <summary>
    /// Enum for specifying availability of LUT option
    /// </summary>
    public enum LUTOptionCodeEnum
    {
        [Description("Not programmed")]
        NOT_PROGRAMMED = 0x00,
        /// <summary>
        /// Implicit, so it takes 0x01 from the preceding 0x00. Inserting a member above it shifts
        /// this code.
        /// </summary>
        [Description("LUT according scale, air gap 0.3mm")]
        ACCORDING_SCALE_AG300,
        [Description("LUT according scale, air gap 0.1mm")]
        ACCORDING_SCALE_AG100 = 0x02,
        [Description("LUT according scale, air gap 0.5mm")]
        ACCORDING_SCALE_AG500 = 0x03,
        /// <summary>
        /// Implicit, so it takes 0x04 after 0x03.
        /// </summary>
        [Description("LUT according scale, air gap 0.3mm, sensor 180° rotated with respect to codewheel")]
        ACCORDING_SCALE_ROT180_AG300,
        [Description("LUT according scale, air gap 0.1mm, sensor 180° rotated with respect to codewheel")]
        ACCORDING_SCALE_ROT180_AG100 = 0x05,
        [Description("LUT according scale, air gap 0.5mm, sensor 180° rotated with respect to codewheel")]
        ACCORDING_SCALE_ROT180_AG500 = 0x06,
        [Description("Custom LUT")]
        CUSTOM = 0x08,
        [Description("Default LUT")]
        DEFAULT = 0x09,
        /// <summary>
        /// 0xFF is a single byte outside the programmed codes listed above.
        /// </summary>
        [Description("Not defined")]
        NOT_DEFINED = 0xFF,
    }

    /// <summary>
    /// Enum for specifying AI-chip version
    /// </summary>
    public enum ChipVersion
    {
        /// <summary>
        /// Values are implicit (V2=0 to V4B=6), so ordering and numeric comparisons follow the
        /// declaration order.
        /// </summary>
        V2,
        V3A,
        V3B,
        V3C,
        V3D,
        V4A,
        V4B
    }

    /// <summary>
    /// Enum for specifying test abortion reason
    /// </summary>
    public enum TestAbortReasonEnum
    {
        /// <summary>
        /// NotAborted is zero and therefore the default reason.
        /// </summary>
        NotAborted = 0,
        LimitsNotMet = 1,
        UserAbort = 2,
    }
}
