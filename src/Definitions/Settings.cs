using System;

namespace Quanorix.API.Definitions
{
    /// <summary>
    /// Voltage indicator
    /// </summary>
    public enum VoltageEnum
    {
        /// <summary>
        /// V5 is zero and therefore the default of an unassigned VoltageEnum.
        /// </summary>
        V5 = 0,
        V3V3 = 1,
    }

    /// <summary>
    /// Enumeration of ResultStatus that can be returned by executed task
    /// </summary>
    public enum ResultStatus
    {
        /// <summary>
        /// Values are implicit (0 to 3), so Success is the default and reordering changes stored
        /// numbers.
        /// </summary>
        Success, //No Error
        Failed, //Device report error
        Exception, //Exceptions of Communication
        Warning //Optional criteria is not satisfied
    }


    /// <summary>
    /// Defines LUT file type
    /// </summary>
    public enum LutFileType
    {
        /// <summary>
        /// Angle entries are limited to the range -90 to +90.
        /// </summary>
        Angle = 0, //Angles: min is -90 and max is +90
        Decimal = 1, //Decimal values
        Hexadecimal = 2 //Hex Values
    }

}
