/*
 * Exposes a single public constant string, readable without creating an instance.
 */
namespace Quanorix.API
{
	public class GITInfo
	{
		public const string GIT_SHA = "Assist_3.0.12-32-g95d83fa";
	}
}
