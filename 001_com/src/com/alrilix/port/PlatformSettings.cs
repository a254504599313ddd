/*
 * Reads named settings through the installed port, so Platform.setPort must have been called
 * first.
 */
namespace com.alrilix.port
{
	public class PlatformSettings
	{

		public static string getInitialCommands()
		{
			return Platform.getPort().readSetting("Initial-Commands");
		}

		public static string getBuildInfo()
		{
			return Platform.getPort().readSetting("Build-Info");
		}

	}
}
