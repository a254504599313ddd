/*
 * Runs the action chosen from a push notification. MessagingService stores the action,
 * notification id, key, keyHandle and foreground flag as extras. ProcessPushNotificationActivity
 * or ProcessPushNotificationService receives them and calls Process, which cancels the
 * notification and runs the matching App handler on the main thread. IsPush tests a bundle for the
 * action extra.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.Core.App;
using Xamarin.Forms;
using XTokenPortable;

namespace XToken.Droid.Push
{

    static class ProcessPushNotification
    {
        public const string EXTRA_PUSH_ACTION = "push_action";
        public const string EXTRA_PUSH_NOTIFICATIN_ID = "push_notification_id";
        public const string EXTRA_PUSH_APP_FOREGROUND = "push_app_foreground";
        public const string EXTRA_PUSH_KEY = "push_key";
        public const string EXTRA_PUSH_KEY_HANDLE = "push_key_handle";

        internal static bool IsPush(Bundle extras)
        {
            return extras != null && extras.ContainsKey(EXTRA_PUSH_ACTION);
        }

        internal static void Process(Bundle extras, Context context)
        {
            // A missing action reads as -1. ASK goes to HandleInAppPush on the running App
            // instance, while APPROVE and REJECT go to static App handlers.
            var actionType = extras.GetInt(EXTRA_PUSH_ACTION, -1);
            Action<string, string, bool, bool> handler = null;
            NotificationManager notificationManager = (NotificationManager)context.GetSystemService(Android.Content.Context.NotificationService);
            // The notification is cancelled first, so it goes away whatever the action. A missing
            // id reads as 0.
            notificationManager.Cancel(extras.GetInt(EXTRA_PUSH_NOTIFICATIN_ID));

            if (actionType == (int)PushNotificationActionType.ASK)
            {
                var app = (App)Xamarin.Forms.Application.Current;
                handler = app.HandleInAppPush;
            }

            if (actionType == (int)PushNotificationActionType.APPROVE)
            {
                handler = App.HandlePushApprove;
            }

            if (actionType == (int)PushNotificationActionType.REJECT)
            {
                handler = App.HandlePushReject;
            }

            // The handler is posted to the main looper because ProcessPushNotificationService
            // calls Process on a worker thread. The last argument passed is always false.
            new Handler(context.MainLooper).Post(() =>
            {
                handler(extras.GetString(EXTRA_PUSH_KEY), extras.GetString(EXTRA_PUSH_KEY_HANDLE), extras.GetBoolean(EXTRA_PUSH_APP_FOREGROUND), false);
            });
        }
    }

    /// <summary>
    /// An invisible activity with no history that lives in its own task. It processes the intent
    /// once in OnCreate, and then FinishAffinity closes every activity in that task.
    /// </summary>
    [Activity(Exported = false, NoHistory = true, LaunchMode = Android.Content.PM.LaunchMode.SingleTask, TaskAffinity = "com.solveren.alrilix.push",
        Theme = "@android:style/Theme.NoDisplay")]
    public class ProcessPushNotificationActivity : Activity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            Proceed();
        }

        private void Proceed()
        {
            ProcessPushNotification.Process(Intent.Extras, this.ApplicationContext);
            // finish all activities in order to prepare for fresh start
            ActivityCompat.FinishAffinity(this);
        }

        /// <summary>
        /// Only swaps in the new intent; Process runs from OnCreate alone.
        /// </summary>
        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            Intent = intent;
        }
    }

    [Service(Exported = false)]
    public class ProcessPushNotificationService : IntentService
    {
        protected override void OnHandleIntent(Intent intent)
        {
            ProcessPushNotification.Process(intent.Extras, this.ApplicationContext);
        }
    }
}
