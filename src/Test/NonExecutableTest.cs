/*
 * A Test named NonExec whose execSpezialized always throws NotSupportedException, which
 * Test.Execute catches and logs.
 */
using System;

namespace Quanorix.API.Test
{
	public class NonExecutableTest : Test
	{
		public NonExecutableTest() : base("NonExec")
		{
		}

		protected override void execSpezialized(TestProtocol protocol)
		{
			throw new NotSupportedException("This test cannot be executed.");
		}
	}
}
