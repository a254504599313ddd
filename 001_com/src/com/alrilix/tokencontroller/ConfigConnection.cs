/*
 * Fetches a URL on a background task while animating a dot message on the wait screen, then
 * reports the outcome to the TokenController singleton. The constructor only prepares the task, so
 * nothing happens until start() is called. cancel() may be called from another thread: it sets a
 * flag and aborts the HTTP client, so the resulting exception is reported as a cancellation.
 * ConfigConnectionTimerTask supplies the dot text on each timer tick.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using com.alrilix.port;
using com.alrilix.tokenlib;
using com.alrilix.tokenlib.config;
using com.alrilix.tokenlib.utils;
using TokenLib;

namespace com.alrilix.tokencontroller
{

	/// <summary>
	/// Establish connection with server.
	/// 
	/// </summary>
	
	public class ConfigConnection
	{

		/// <summary>
		/// Task that creates the connection
		/// </summary>
		private readonly Task connectionTask;
		private readonly string url;
		private bool cancelled;
		private readonly HTTPClientInterface client = Platform.getPort().getHTTPClient();
		private readonly ConfigConnectionTimerTask timerTask;

		/// <summary>
		/// Constructor.
		/// Sets the URL the timer
		/// 
		/// </summary>
		/// <param name="view"> TokenViewInterface </param>
		/// <param name="url"> the URL for connection </param>
		public ConfigConnection(TokenViewInterface view, string url)
		{
			this.timerTask = new ConfigConnectionTimerTask(view);
			this.url = url.Trim();
			connectionTask = new Task(run);
		}

		/// <summary>
		/// Starts connecting
		/// </summary>
		public void start()
		{
			connectionTask.Start();
		}

		/// <summary>
		/// Make connection with server through the HTTP client, get the response and
		/// show response message to user.
		/// </summary>
		public void run()
		{


			Timer timer = new Timer(state =>
			{
				timerTask.run();
			}, null, TimeSpan.FromMilliseconds(0), TimeSpan.FromMilliseconds(client.getViewUpdateInterval()));

			HTTPResponse response = null;

			try
			{
				// The current epoch milliseconds are appended as a "t" query parameter, so each
				// request gets a distinct URL.
				response = client.doGet(url + "?t=" + ((long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds).ToString());
			}
			catch (Exception e)
			{

				// cancel() sets this flag before it calls client.cancel(), so the exception from
				// the aborted request is reported as a cancellation, with false as the last
				// argument, instead of as a network error.
				if (cancelled)
				{
					TokenController.getInstance().getURLFailed(Translation.t("ERROR_OPERATION_CANCELLED"), ("t: cancelled" + e) + ": " + e.Message, false);
				}
				else
				{
					// HTTPException failures are reported without logging, while any other
					// exception is logged first.
					if (!(e is HTTPException))
					{
						Logger.Log("error, ConfigConnection, " + e);
					}
					TokenController.getInstance().getURLFailed(Translation.t(NetworkStateUtil.networkLoginNotCompleted() ? "ERROR_NETWORK_LOGIN_NOT_COMPLETED" : "ERROR_NETWORK_PROBLEM"), "t: " + e.ToString() + " : " + e.Message, true);
				}
				return;
			}
			finally
			{
				// The timer stops on both paths. On failure it stops only after getURLFailed has
				// already run in the catch block.
				if (timer == null) throw new NotSupportedException();
				timer.Change(Timeout.Infinite, Timeout.Infinite);
				timer.Dispose();
				timer = null;
			}

			// A response that fails the early JSON check becomes a login error only when the
			// network login is also incomplete. Otherwise it goes to getURLSucceeded as is.
			if (!NetworkStateUtil.earlyCheckJsonResponseValid(response) && NetworkStateUtil.networkLoginNotCompleted())
			{
				TokenController.getInstance().getURLFailed(Translation.t("ERROR_NETWORK_LOGIN_NOT_COMPLETED"), "", true);
				return;
			}

			TokenController.getInstance().getURLSucceeded(response, url);
		}

		public virtual void cancel()
		{
			cancelled = true;
			client.cancel();
		}
	}

	public class ConfigConnectionException: AlrilixTokenException
	{
		private string context;

		public ConfigConnectionException(string message, string context): base(message)
		{

			this.context = context;
		}

		public virtual string getContext()
		{
			return context;
		}
	}

	internal class ConfigConnectionTimerTask
	{
		private readonly System.Text.StringBuilder text = new System.Text.StringBuilder();
		private int nrDots = 0;
		private TokenViewInterface view;

		public ConfigConnectionTimerTask(TokenViewInterface view)
		{
			this.view = view;
		}

		public void run()
		{
			text.Length = 0;
			for (int i = 0; i <= nrDots; i++)
			{
				text.Append(".");
			}
			// nrDots cycles through 0, 1 and 2, so the message runs ".", "..", "..." and then
			// starts again at ".".
			nrDots = (nrDots + 1) % 3;
			this.view.updateWaitScreenMessage(text.ToString());
		}
	}
}
