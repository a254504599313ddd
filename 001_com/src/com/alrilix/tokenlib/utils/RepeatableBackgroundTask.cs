using System;
using System.Threading.Tasks;
using System.Threading;

namespace com.alrilix.tokenlib.utils
{
	using Logger = TokenLib.Logger;
	using PlatformTools = TokenLib.Standard.PlatformTools;

	/// <summary>
	/// This class is used to repeat some task as long as it is necessary.
	/// <para>
	/// The usage is as following:
	/// <pre>
	/// RepeatableBackgroundTask task = new RepeatableBackgroundTask( new Runnable() {
	///     public void run() {
	///         // task to be run
	///     }
	/// }
	/// 
	/// // write some data
	/// int cntr = task.start();
	/// // continue write some data
	/// task.waitFor(cntr);
	/// // check that all intermediate data used for the task is erased
	/// </pre>
	/// </para>
	/// </summary>
	public class RepeatableBackgroundTask
	{
		/// <summary>
		/// scheduledId counts requested runs and completedId finished runs; both only grow, and
		/// both change under syncObj.
		/// </summary>
		private Action action;
		private volatile bool running;
		private volatile bool runAgain;
		private int scheduledId;
		private int completedId;
		private object platformBackgroundWorkId;
		private object syncObj = new object();

		public RepeatableBackgroundTask(Action action)
		{
			this.action = action;
		}

		/// <summary>
		/// Starts or schedules a run of the background task
		/// </summary>
		/// <returns> unique id for the scheduled task run </returns>
		public virtual int start()
		{
			lock (syncObj)
			{
				if (running)
				{
					// Requests made during a run merge into one extra run and share its id, e.g.
					// three start() calls mid-run all return the same id.
					if (!runAgain)
					{
						runAgain = true;
						scheduledId++;
					}
					return scheduledId;
				}

				runAgain = false;
				running = true;
				scheduledId++;
				// Opened here and closed when the loop ends; if PlatformTools.Get() is null the id
				// stays null and nothing is closed.
				platformBackgroundWorkId = PlatformTools.Get()?.BeginBackgroundTask(nameof(RepeatableBackgroundTask));
				Logger.Log("background task, start");
				new Task(backgroundWork).Start();
				return scheduledId;
			}
		}

		/// <summary>
		/// Waits for the thread to process the scheduled task
		/// </summary>
		/// <param name="requiredCompletedId"> an id of a schediled task to wait for. </param>
		/// <returns> true if the task have been processed, false if the task shall be cancelled </returns>
		public virtual bool waitFor(int requiredCompletedId)
		{
			lock (syncObj)
			{
				// Blocks with no timeout until the run with that id finishes; the loop re-checks
				// after each pulse, since PulseAll wakes every waiter.
				while (completedId < requiredCompletedId)
				{
					Monitor.Wait(syncObj);
				}

				return completedId >= requiredCompletedId;
			}
		}

		/// <summary>
		/// Checks whether the scheduled task is completed or not
		/// </summary>
		/// <param name="requiredCompletedId"> an id of a schediled task to check for. </param>
		/// <returns> true if the task has been processed. </returns>
		public virtual bool isCompleted(int requiredCompletedId)
		{
			lock (syncObj)
			{
				return completedId >= requiredCompletedId;
			}
		}

		private void backgroundWork()
		{
			while (true)
			{
				// Runs outside the lock so start() can schedule a rerun meanwhile. A run that
				// throws still counts as completed, so waiters and later starts go on.
				try
				{
					this.action();
				}
				catch (Exception e)
				{
					Logger.Log("background task, error, " + e);
				}

				lock (syncObj)
				{
					completedId++;
					Monitor.PulseAll(syncObj);
					// runAgain is checked and running cleared under one lock, so no start() call
					// falls between them unserved.
					if (runAgain)
					{
						runAgain = false;
						continue;
					}
					else
					{
						running = false;
						Logger.Log("background task, end");
						if (platformBackgroundWorkId != null)
						{
							PlatformTools.Get().EndBackgroundTask(platformBackgroundWorkId);
						}
						break;
					}
				}
			}
		}
	}
}
