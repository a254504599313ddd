using System;

namespace com.alrilix.tokenlib.utils
{


	using ConnectionState = com.alrilix.port.ConnectionState;
	using Platform = com.alrilix.port.Platform;
	using HTTPResponse = com.alrilix.port.HTTPResponse;
	using JSONParseException = com.alrilix.tokenlib.commands.json.JSONParseException;
	using JSONParser = com.alrilix.tokenlib.commands.json.JSONParser;


	/// <summary>
	/// Contains methods used to assist with network state handling
	/// </summary>
	public class NetworkStateUtil
	{

		/// <summary>
		/// This method checks whether the network response is valid, for the purposes
		/// of early checking before committing / decrementing the OTP counter or
		/// updating the fail count.
		/// <para>
		/// This consists of checking that the response is well formed and that we have
		/// not been forced to login
		/// </para>
		/// </summary>
		/// <param name="response">
		/// @return </param>
		public static bool earlyCheckJsonResponseValid(HTTPResponse response)
		{
			// Besides 200, 410 is accepted as long as the body parses as JSON; any other code,
			// including 401, fails.
			if (response.code != 200 && response.code != 410)
			{
				return false;
			}
			if (response.body == null)
			{
				return false;
			}
			try
			{
				// Only whether parsing succeeds matters; the result is discarded, and only
				// JSONParseException is caught, so other exceptions propagate.
				new JSONParser().parse(response.body);
				return true;
			}
			catch (JSONParseException)
			{
				return false;
			}
		}

		/// <summary>
		/// This method checks that the most recent network response did not indicate
		/// that we have been forced back to login during the authentication process;
		/// which usually means that we are not authorized to use the token.
		/// </summary>
		/// <returns> whether the most recent network response indicated we were forced back to login </returns>
		public static bool networkLoginNotCompleted()
		{
			// Any failure, including a missing port, reads as "login not required", so this never
			// throws.
			try
			{
				ConnectionState connectionState = Platform.getPort().getHTTPClient().getConnectionState();
				if (connectionState == null)
				{
					return false;
				}

				bool? loginRequired = connectionState.getLoginRequired();
				if (loginRequired == null)
				{
					return false;
				}

				return loginRequired.Value;
			} catch (Exception)
			{
				return false;
			}
		}

	}
}
