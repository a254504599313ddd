/*
 * Holds the result of the latest connection as two nullable flags; null means the state was not
 * reported, and NetworkStateUtil treats that as false.
 */
namespace com.alrilix.port
{
	public class ConnectionState
	{
		private bool? connected;
		private bool? loginRequired;

		public ConnectionState(bool? connected, bool? loginRequired = null)
		{
			this.connected = connected;
			this.loginRequired = loginRequired;
		}

		public virtual bool? getConnected()
		{
			return this.connected;
		}

		public virtual bool? getLoginRequired()
		{
			return loginRequired;
		}

	}
}
