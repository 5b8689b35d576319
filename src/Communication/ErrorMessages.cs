using System.ComponentModel;

namespace Quanorix.API.Communication
{
    /// <summary>
    /// List of error codes returned by assist board when executing any command.
    /// </summary>
    public enum AssistErrorCodes
    {
        /// <summary>
        /// Codes sit at the top of the byte range so they can be told apart from data bytes in a
        /// reply.
        /// </summary>
        [Description("The command was not executed by the Assist board")]
        NOT_EXECUTED = 0xF9,
        [Description("Assist board has a booster voltage issue")]
        BOOST_ERROR = 0xFA,
        [Description("Exceeded maximum current that can be delivered by Assist")]
        CURRENT_ERROR = 0xFB,
        /// <summary>
        /// The single-sensor speed codes are exactly 0x10 above their dual counterparts: 0xFC/0xEC
        /// and 0xFD/0xED.
        /// </summary>
        [Description("Sensor speed is \"reset\" speed")]
        RESET_SPEED = 0xFC,
        [Description("Sensor speed is \"reset\" speed, dual sensor detected")]
        DUAL_RESET_SPEED = 0xEC,
        [Description("Sensor speed is \"low\" speed")]
        LOW_SPEED = 0xFD,
        [Description("Sensor speed is \"low\" speed, dual sensor detected")]
        DUAL_LOW_SPEED = 0xED,
        /// <summary>
        /// The highest code in this set is 0xFE, so 0xFF is left free.
        /// </summary>
        [Description("No sensor connected")]
        NO_SENSOR = 0xFE,
    }

    /// <summary>
    /// Indicator for the type of communication between system and encoder
    /// </summary>
    public enum BobEnum
    {
        /// <summary>
        /// Zero makes NONE the value of an unset field.
        /// </summary>
        NONE = 0,
        RS422 = 1,
        CONTAINSPIC = 2,
    }

    /// <summary>
    /// Enumeration of error message that could be caused while executing task
    /// </summary>
    public enum ErrorMessage
    {
        /// <summary>
        /// Each value is a separate bit (0x01 to 0x20), so no two codes overlap numerically.
        /// </summary>
        [Description("Communication port is not connected")]
        NOT_CONNECTED = 0x01,
        [Description("Received null data. Please check the connection")]
        NO_DATA = 0x02,
        [Description("No communication interface defined.")]
        NO_COMMUNICATOR = 0x04,
        [Description("Invalid Value")]
        INVALID_VALUE = 0x08,
        [Description("No Description")]
        EXCEPTION = 0x10,
        [Description("Custom Error Message")]
        CUSTOM = 0x20
    }
}
