/*
 * Process-wide flag that, once set, can never be turned off again.
 */
namespace com.alrilix.tokenlib
{
	public class TestMode
	{

		private static bool testMode = false;

		/// <summary>
		/// Call before SecureBuffer is first used, since its static constructor creates the
		/// tracking list only if this flag is already set.
		/// </summary>
		public static void setTestMode()
		{
			testMode = true;
		}

		public static bool isTestMode()
		{
			return testMode;
		}
	}
}
