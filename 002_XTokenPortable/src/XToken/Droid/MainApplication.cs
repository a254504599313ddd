/*
 * Android application entry point that sets up the portable layer before any activity runs.
 * OnCreate installs DroidPlatformTools, then registers for activity lifecycle callbacks so
 * CrossCurrentActivity points at the most recently created, started or resumed activity, which the
 * platform tools use for dialogs and permissions. It also creates the notification channel on
 * Android 8.0 and newer. Finally it moves an accepted EULA version from old shared preferences
 * into the portable EULA storage.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using System;
using XTokenPortable;
using XTokenShared;
using Plugin.CurrentActivity;
using Android.OS;
using TokenLib;
using TokenLib.Standard;
using com.alrilix.tokenlib.config;

namespace XToken.Droid
{
    [Application(Debuggable = false, SupportsRtl = true)]
    public class MainApplication : Application, Application.IActivityLifecycleCallbacks
    {
        public MainApplication(IntPtr handle, JniHandleOwnership ownerShip)
            : base(handle, ownerShip)
        {
        }

        public override void OnCreate()
        {
            base.OnCreate();

            // nastavenie platformy
            XPortInitialization.EnsureInitialized(new DroidPlatformTools(), true);
            Logger.Log("entry, OnCreate");

            //watch activity lifecycle events
            RegisterActivityLifecycleCallbacks(this);

            // Startup crash when running on Android 8.0 when notification channel is not registered
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                // Android 8.0 and newer need a channel for notifications; creating it again with
                // the same ID on later launches does not add a second one.
                InitNotificationChannels();
            }
            MigrateAcceptedEulaVersion();
        }

        public override void OnTerminate()
        {
            base.OnTerminate();
            UnregisterActivityLifecycleCallbacks(this);
        }

        /// <summary>
        /// If the old preferences file "&lt;package&gt;.SETTINGS" holds the key, any value other
        /// than -1 is written through EulaCommon under the root path, and the key is removed either
        /// way. For example, a stored 3 calls SetEulaAcceptedSpecificVersion(3), and the next
        /// launch no longer finds the key and does nothing. A stored -1 is dropped without being
        /// migrated.
        /// </summary>
        void MigrateAcceptedEulaVersion()
        {
            // this is deprecated storage of accepted eula version, let's just move the value to the Portable common assembly
            string settingsKey = PackageName + ".SETTINGS";
            var settings = GetSharedPreferences(settingsKey, FileCreationMode.Private);
            if(settings.Contains(EulaCommon.AcceptedEulaVersionKey))
            {
                int acceptedEula = settings.GetInt(EulaCommon.AcceptedEulaVersionKey, -1);
                if(acceptedEula != -1)
                {
                    new EulaCommon(PlatformTools.Get().GetRootPath()).SetEulaAcceptedSpecificVersion(acceptedEula);
                }
                var editor = settings.Edit();
                editor.Remove(EulaCommon.AcceptedEulaVersionKey);
                // Apply writes the removal in the background without blocking startup.
                editor.Apply();
            }
        }

        /// <summary>
        /// Activity lifetime event handlers.
        /// </summary>
        #region IActivityLifecycleCallbacks
        public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
        {
            // Created, started and resumed all set the current activity, so the last one to come
            // forward is the one UI helpers use; paused, stopped and destroyed leave it unchanged.
            CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivityDestroyed(Activity activity)
        {
        }

        public void OnActivityPaused(Activity activity)
        {
        }

        public void OnActivityResumed(Activity activity)
        {
            CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
        {
        }

        public void OnActivityStarted(Activity activity)
        {
            CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivityStopped(Activity activity)
        {
        }

        #endregion // IActivityLifecycleCallbacks

        void InitNotificationChannels()
        {
            // The channel ID comes from app resources and its name from theme strings. High
            // importance lets notifications pop up, and public visibility shows their full content
            // on the lock screen.
            var channel = new NotificationChannel(GetString(Resource.String.NotificationChannel_ID), com.alrilix.tokenlib.config.Theme.getInstance().getString("NOTIFICATION_CHANNEL_AUTH"), Android.App.NotificationImportance.High);
            channel.LockscreenVisibility = Android.App.NotificationVisibility.Public;
            var notificationManager = (NotificationManager)GetSystemService(Context.NotificationService);
            notificationManager.CreateNotificationChannel(channel);
        }
    }
}
