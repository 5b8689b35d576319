/*
 * Declares configuration, addressing and OTP memory exceptions that only pass a message to
 * AssistException. InvalidConfigurationLocationException derives from AddressingException, so a
 * handler for AddressingException also catches it. The two OTP exceptions separate memory that is
 * already written from a write that failed.
 */
namespace Quanorix.API.Exceptions
{
    using System;

    public class AddressingException : AssistException
    {
        public AddressingException(string msg) : base(msg)
        {
        }
    }

    public class InvalidConfigurationLocationException : AddressingException
    {
        public InvalidConfigurationLocationException(string msg) : base(msg)
        {
        }
    }

    public class EncoderTypeNotSupportedException : AssistException
    {
        public EncoderTypeNotSupportedException(string msg) : base(msg)
        {
        }
    }

    public class InvalidConfigurationException : AssistException
    {
        public InvalidConfigurationException(string msg) : base(msg)
        {
        }
    }

    public class OTPMemoryHasAlreadyBeenWrittenException : AssistException
    {
        public OTPMemoryHasAlreadyBeenWrittenException(String msg) : base(msg)
        {
        }
    }

    public class OTPMemoryWriteFailedException : AssistException
    {
        public OTPMemoryWriteFailedException(String msg) : base(msg)
        {
        }
    }
}
