using System;
using System.Threading;
using TokenLib;

namespace com.alrilix.tokencontroller
{


	/// <summary>
	/// Class that checks for inactivity in App.
	/// </summary>
	public class ActivityTimer
	{

		/// <summary>
		/// Fires every second from the moment it is created; replaced, never reused, by each
		/// resetTimer call.
		/// </summary>
		private Timer timer;

		/// <summary>/// Should only be updated on user interaction!
		/// 
		/// </summary>
		private long startTime;
		private long lastPaused;
		private bool lockNeeded = false;

		private object activityLock;
		private object appLeaveLock;

		/// <summary>
		/// Both the minimum background time that arms a lock on resume and the divisor turning
		/// elapsed milliseconds into seconds.
		/// </summary>
		private const long pauseResumeDelayThreshold = 1000L; // 1 sec

		/// <summary>
		/// Read once per instance from the theme; zero or less turns off the idle lock but not the
		/// background lock.
		/// </summary>
		private readonly int duration = getInactivityDelay();

		/// <summary>/// Constructor.
		/// 
		/// </summary>
		public ActivityTimer()
		{
			activityLock = new object();
			appLeaveLock = new object();
		}

		/// <summary>
		/// Get the current time in milliseconds.
		/// 
		/// </summary>
		/// <returns> the current time in milliseconds </returns>
		private long getCurrentTimeMillis()
		{
			return (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
		}

		/// <summary>
		/// Resets the timer
		/// </summary>
		public virtual void resetTimer()
		{
			// Stops and drops any running timer first, so only one timer ever drives taskRun.
			if (this.timer != null)
			{
				this.timer.Change(Timeout.Infinite, Timeout.Infinite);
				this.timer.Dispose();
				this.timer = null;
			}

			// Restarting the idle count and clearing the pause mark together means a reset also
			// cancels a pending background state.
			this.startTime = this.getCurrentTimeMillis();
			this.lastPaused = 0;

			if (timer != null) throw new NotSupportedException();
			// Due time zero makes the first check run at once, then once per second.
			timer = new Timer(state => taskRun(), null, TimeSpan.FromMilliseconds(0), TimeSpan.FromMilliseconds(1000));
		}

		private void taskRun()
		{
			long now = this.getCurrentTimeMillis();

			bool inBackground;
			lock (appLeaveLock)
			{
				inBackground = this.lastPaused > 0;
				// Only arms the lock; locking happens in timerOnResume, so a pause shorter than
				// one second never locks.
				if (inBackground && now - this.lastPaused > pauseResumeDelayThreshold)
				{
					lockNeeded = true;
				}
			}
			// Idle time is not counted while in the background; the background rule covers that
			// case.
			if (!inBackground && this.duration > 0)
			{
				lock (activityLock)
				{
					// Elapsed milliseconds divided by 1000 gives whole seconds, e.g. 65400 ms with
					// a duration of 60 locks.
					if ((now - this.startTime)/pauseResumeDelayThreshold >= this.duration)
					{
						TokenController.getInstance().lockIfNeeded(true);
						// Restarting the count after locking keeps the lock from firing again
						// every second.
						this.startTime = this.getCurrentTimeMillis();
					}
				}
			}
		}

		/// <summary>
		/// Clears the start time
		/// </summary>
		public virtual void clearStartTime()
		{
			lock (activityLock)
			{
				 this.startTime = this.getCurrentTimeMillis();
			}
		}

		/// <summary>
		/// Called then app comes back foreground
		/// </summary>
		public virtual void timerOnResume()
		{
			lock (appLeaveLock)
			{
				this.lastPaused = 0;

				// Lock and flag clear under the same lock as taskRun's flag set, so one background
				// stay locks at most once.
				if (lockNeeded)
				{
					TokenController.getInstance().lockIfNeeded(false);
					lockNeeded = false;
				}
			}
		}

		/// <summary>
		/// Called when app goes from foreground to background
		/// </summary>
		public virtual void timerOnPause()
		{
			lock (appLeaveLock)
			{
			   // Any nonzero value marks the app as in the background for taskRun.
			   this.lastPaused = this.getCurrentTimeMillis();
			}
		}

		/// <summary>
		/// Get the inactivity delay for locking softtoken
		/// 
		/// </summary>
		/// <returns> inactivity delay </returns>
		public static int getInactivityDelay()
		{

			return com.alrilix.tokenlib.config.Theme.getInstance().getInactivityDelay();
		}
	}
}
