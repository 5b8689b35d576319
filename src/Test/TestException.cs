/*
 * Exception type that tests throw to abort, optionally carrying a message.
 */
using System;

namespace Quanorix.API.Test
{
	public class TestException : Exception
	{
		public TestException()
		{
		}

		public TestException(string msg)
			: base(msg)
		{
		}
	}
}
