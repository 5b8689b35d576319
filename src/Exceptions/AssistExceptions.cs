/*
 * Defines the exception family for the Assist board link, all based on AssistException.
 * AssistException takes either plain text or an ErrorMessage, which it turns into its description
 * string. Several subclasses build fixed messages from ErrorMessage values or from the bytes and
 * confirmation codes involved.
 */
using Quanorix.API.Communication;
using csem.Extensions;

namespace Quanorix.API.Exceptions
{
    using System;

    public class AssistException : Exception
    {
        public AssistException(String msg) : base(msg) { }
        public AssistException(ErrorMessage msg) : base(msg.ToDescriptionString()) { }
    }

    public class AssistNoCommunicatorException : AssistException
    {
        public AssistNoCommunicatorException() : base(Communication.ErrorMessage.NO_COMMUNICATOR) { }
    }

    public class AssistEncoderSupplyException : AssistException
    {
        public AssistEncoderSupplyException(String msg) : base(msg) { }
    }

    public class AssistCommunicationException : AssistException
    {
        public AssistCommunicationException(String msg) : base(msg) { }
        public AssistCommunicationException(ErrorMessage err) : base(err) { }
    }

    public class NotConnectedException : AssistException
    {
        public NotConnectedException() : base(Communication.ErrorMessage.NOT_CONNECTED) { }
    }

    public class ZeroLengthAnswerException : AssistException
    {
        /// <summary>
        /// The message reports only how many bytes were discarded, and received must not be null
        /// because its Length is read.
        /// </summary>
        public ZeroLengthAnswerException(Byte[] received) : base("ZeroLengthAnswer received. Discarded " + received.Length + " bytes. Please check the connections between the encoder and the Assist board.") { }
    }

    public class InvalidAnswerException : AssistException
    {
        /// <summary>
        /// Both codes are shown as four hex digits. The Int16 is formatted from its 16 bits, so a
        /// negative code also prints as four digits.
        /// </summary>
        public InvalidAnswerException(UInt16 expected, Int16 received) : base("Expected Confirmation: " + expected.ToString("X4") + ", received confirmation: " + received.ToString("X4") + ")") { }
        public InvalidAnswerException(Int16 received) : base("The received confirmation is not in the expected confirmation list. Received confirmation: " + received.ToString("X4")) { }
    }

    public class NoAnswerException : AssistException
    {
        /// <summary>
        /// The expected and received arguments are accepted but do not appear in the message.
        /// </summary>
        public NoAnswerException(UInt16 expected, Int16 received) : base("No answer received for command.") { }
    }
}
