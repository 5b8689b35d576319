/*
 * Exception for database failures, optionally carrying the underlying exception as its inner
 * exception.
 */
namespace Quanorix.API.Exceptions
{
    using System;

    public class DatabaseException : Exception
    {
        public DatabaseException(string msg, Exception innerException) : base(msg, innerException)
        {
        }

        public DatabaseException(string msg) : base(msg)
        {

        }
    }
}
