/*
 * Holds one process-wide port that the library reaches through getPort, so setPort must run first.
 */
using System;

namespace com.alrilix.port
{
	public class Platform
	{

		private static PortInterface port;

		public static void setPort(PortInterface port)
		{
			Platform.port = port;
		}

		public static PortInterface getPort()
		{
			if (port == null)
			{
				// Fails fast when setPort was never called.
				throw new Exception("Port not set");
			}
			return port;
		}
	}

}
