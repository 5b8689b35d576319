/*
 * Defines an AssistException with no constructor arguments, passing ErrorMessage.NO_COMMUNICATOR
 * to its base constructor.
 */
using Quanorix.API.Communication;

namespace Quanorix.API.Exceptions
{
    public class AssistNoCumminicatorException : AssistException
    {
        public AssistNoCumminicatorException() : base(ErrorMessage.NO_COMMUNICATOR) { }
    }
}
