/*
 * Turns Firebase push messages that carry a key and keyHandle into either a direct jump into the
 * app or a heads-up notification with approve and reject actions. OnMessageReceived drops repeats
 * through IsDuplicate. It then builds PendingIntents whose extras ProcessPushNotification reads
 * back, routed to MainActivity or ProcessPushNotificationService. NotificationID supplies a
 * persisted, increasing id that goes into every intent so the notification can be cancelled when
 * an action runs.
 */
using System;
using System.Collections.Generic;
using AndroidX.Core.App;
using Android.App;
using Android.Content;
using Android.OS;
using com.alrilix.tokenlib.config;
using com.alrilix.tokenlib.pta;
using com.alrilix.tokenlib.storage;
using Firebase.Messaging;
using TokenLib;
using XTokenPortable;

namespace XToken.Droid.Push
{
    [Service(Exported = false)]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class MessagingService : FirebaseMessagingService
    {
        DroidPlatformTools platformTools = new DroidPlatformTools();
        // Static and bumped on every MakePendingIntent call, so no two PendingIntents share a
        // request code. With UpdateCurrent, a shared code and an equal intent would overwrite the
        // earlier intent's extras.
        private static int requestCode = 0;
        // Holds the sent times, in epoch milliseconds, of messages handled in about the last ten
        // minutes. It is static, so it outlives single service instances in the process.
        static List<long> alreadyHandledMessageTimes = new List<long>();

        public override void OnMessageReceived(RemoteMessage message)
        {
            if (IsDuplicate(message))
            {
                return;
            }

            Logger.Log("entry, OnMessageReceived");
            var data = message.Data;
            data.TryGetValue("key", out string key);
            data.TryGetValue("keyHandle", out string keyHandle);
            // A message without both fields is ignored and nothing is shown.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(keyHandle))
            {
                return;
            }

            bool pinRequired = false;
            try
            {
                pinRequired = SecureStorage.getInstance().getPinRequired();
            }
            catch (StorageException)
            {
                // If storage can't be read, a PIN is assumed to be required, so approval is routed
                // through MainActivity instead of the background service.
                pinRequired = true;
            }

            var eulaShoudBeAccepted = new EulaCommon(platformTools.GetRootPath()).ShouldShowEula();
            var appIsForegrounded = App.IsInForeground;
            var challengePageOpenend = ConfirmPtaPage.InConfirmPtaPage;
            var notificationId = NotificationID.Get(this);

            PendingIntent viewPendingIntent = MakePendingIntent(PushNotificationActionType.ASK, key, keyHandle, notificationId, RoutingType.MAIN_APP_ACTIVITY);

            // The ASK intent opens MainActivity at once only when the app is in front, unlocked,
            // past the EULA and not already on the challenge page. In that case no notification is
            // posted and the challenge is never loaded here.
            if (!eulaShoudBeAccepted && appIsForegrounded &&
                !SecureStorage.getInstance().isLocked() && !challengePageOpenend)
            {
                viewPendingIntent.Send();
                return;
            }

            var challenge = new PtaChallengeData();
            // If load returns false, the message ends with no notification.
            if (!challenge.load(key, keyHandle, false, null))
            {
                return;
            }

            NotificationCompat.Builder notificationBuilder = new NotificationCompat.Builder(this, GetString(Resource.String.default_notification_channel_id));
            notificationBuilder
                .SetDefaults((int)NotificationDefaults.All)
                .SetSmallIcon(Resource.Drawable.ic_notification)
                .SetContentTitle(Translation.ForceRightAlignAndroid(com.alrilix.tokenlib.config.Theme.getInstance().getString("APP_DESCRIPTION")))
                .SetAutoCancel(true)
                .SetContentIntent(viewPendingIntent)
                .SetVisibility((int)NotificationVisibility.Public)
                .SetPriority((int)NotificationPriority.High);

            // While the EULA is pending, only a text line is shown, with no approve or reject
            // buttons, and tapping opens the ASK intent.
            if (eulaShoudBeAccepted)
            {
                notificationBuilder.SetContentText(Translation.t("PTA_EULA_NEEDS_TO_BE_ACCEPTED"));
            }
            else
            {
                // With a PIN required, approve routes to MainActivity. Otherwise it goes to
                // ProcessPushNotificationService and runs without opening the app.
                PendingIntent approvePendingIntent = MakePendingIntent(PushNotificationActionType.APPROVE, key, keyHandle, notificationId, pinRequired ? RoutingType.MAIN_APP_ACTIVITY : RoutingType.SERVICE);
                PendingIntent rejectPendingIntent = MakePendingIntent(PushNotificationActionType.REJECT, key, keyHandle, notificationId, RoutingType.SERVICE);
                // When a PIN is required, the wearable approve action reuses approvePendingIntent.
                // Otherwise it gets its own service intent with a separate request code.
                PendingIntent approvePendingIntentServer = pinRequired ? approvePendingIntent : MakePendingIntent(PushNotificationActionType.APPROVE, key, keyHandle, notificationId, RoutingType.SERVICE);

                NotificationCompat.InboxStyle style = new NotificationCompat.InboxStyle();
                style.AddLine(Translation.ForceRightAlignAndroid(challenge.challengeID));
                style.AddLine(Translation.ForceRightAlignAndroid(challenge.token));
                style.AddLine(Translation.ForceRightAlignAndroid($"{challenge.component} / {challenge.userName}"));
                style.AddLine(Translation.ForceRightAlignAndroid(challenge.ipAddress));
                style.AddLine(Translation.ForceRightAlignAndroid(challenge.timeStamp.HasValue ? platformTools.GetFormattedDateTime(TimeUtils.ConvertDateTimeToUnixTime(challenge.timeStamp.Value)) : string.Empty));
                style.SetBigContentTitle(Translation.ForceRightAlignAndroid(com.alrilix.tokenlib.config.Theme.getInstance().getString("APP_DESCRIPTION")));

                NotificationCompat.Action rejectAction =
                    new NotificationCompat.Action.Builder(Resource.Drawable.ic_decline_24dp, Translation.t("MENU_REJECT"), rejectPendingIntent).Build();
                NotificationCompat.Action approveAction =
                    new NotificationCompat.Action.Builder(Resource.Drawable.ic_check_24dp, Translation.t(pinRequired ? "MENU_APPROVE_ON_PHONE" : "MENU_APPROVE"), approvePendingIntentServer).Build();

                // The phone actions use approvePendingIntent and rejectPendingIntent. The
                // WearableExtender carries the separately built actions, whose approve label
                // switches to MENU_APPROVE_ON_PHONE when a PIN is needed.
                notificationBuilder
                    .SetContentText(Translation.ForceRightAlignAndroid(challenge.challengeID))
                    .SetStyle(style)
                    .AddAction(Resource.Drawable.ic_check_24dp, Translation.t("MENU_APPROVE"), approvePendingIntent)
                    .AddAction(Resource.Drawable.ic_decline_24dp, Translation.t("MENU_REJECT"), rejectPendingIntent)
                    .Extend(new NotificationCompat.WearableExtender()
                            .AddAction(approveAction)
                            .AddAction(rejectAction));
            }
            NotificationManager notificationManager = (NotificationManager)GetSystemService(NotificationService);
            notificationManager.Notify(notificationId, notificationBuilder.Build());

            TurnScreenOn();
        }

        // Firebase calls this when the registration token changes, and the new token is passed to
        // DroidPushConfig.Update.
        public override void OnNewToken(string token)
        {
            new DroidPushConfig().Update(token);
        }

        // Returns true if a message with the same SentTime was already seen. Otherwise it prunes
        // old entries and records this one. The match is on SentTime alone, so two messages with
        // an equal SentTime count as one.
        private bool IsDuplicate(RemoteMessage message)
        {
            if (alreadyHandledMessageTimes.Contains(message.SentTime))
            {
                return true;
            }

            // Gives the current time in milliseconds at second precision, to compare with
            // SentTime. For example, an entry 600001 ms older than now is removed, while one
            // 599999 ms older stays.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() * 1000L;
            int tenMinutesMillis = 10 * 60 * 1000;
            alreadyHandledMessageTimes.RemoveAll(time => time < now - tenMinutesMillis);

            alreadyHandledMessageTimes.Add(message.SentTime);

            return false;
        }

        // Wraps the intent from MakeIntent as an activity PendingIntent for MAIN_APP_ACTIVITY or
        // ACTIVITY, and as a service PendingIntent for SERVICE. Immutable keeps the extras from
        // being changed.
        private PendingIntent MakePendingIntent(PushNotificationActionType actionType, string key, string keyHandle, int notificationId, RoutingType routingType)
        {
            Intent intent = MakeIntent(actionType, key, keyHandle, notificationId, routingType);
            requestCode++;
            if (routingType == RoutingType.MAIN_APP_ACTIVITY ||
                routingType == RoutingType.ACTIVITY)
            {
                return PendingIntent.GetActivity(this, requestCode, intent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);
            }
            else
            {
                return PendingIntent.GetService(this, requestCode, intent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);
            }
        }

        // Packs the action, notification id, key, keyHandle and the foreground state at build time
        // into extras, under the keys that ProcessPushNotification.Process reads.
        private Intent MakeIntent(PushNotificationActionType actionType, string key, string keyHandle, int notificationId, RoutingType routingType)
        {
            Bundle extras = new Bundle();
            extras.PutInt(ProcessPushNotification.EXTRA_PUSH_ACTION, (int)actionType);
            extras.PutInt(ProcessPushNotification.EXTRA_PUSH_NOTIFICATIN_ID, notificationId);
            extras.PutBoolean(ProcessPushNotification.EXTRA_PUSH_APP_FOREGROUND, App.IsInForeground);
            extras.PutString(ProcessPushNotification.EXTRA_PUSH_KEY, key);
            extras.PutString(ProcessPushNotification.EXTRA_PUSH_KEY_HANDLE, keyHandle);

            Type routingClass = null;
            switch (routingType)
            {
                case RoutingType.MAIN_APP_ACTIVITY:
                    routingClass = typeof(MainActivity);
                    break;
                case RoutingType.ACTIVITY:
                    routingClass = typeof(ProcessPushNotificationActivity);
                    break;
                case RoutingType.SERVICE:
                    routingClass = typeof(ProcessPushNotificationService);
                    break;
            }
            Intent intent = new Intent(this, routingClass);
            intent.PutExtras(extras);
            intent.SetFlags(ActivityFlags.ClearTop);
            return intent;
        }

        // Acquires a full wake lock and releases it at once. AcquireCausesWakeup lights the
        // screen, and OnAfterRelease lets it stay on for the normal timeout.
        private void TurnScreenOn()
        {
            PowerManager powerManager = (PowerManager)GetSystemService(PowerService);
            PowerManager.WakeLock wakeLock = powerManager.NewWakeLock(WakeLockFlags.Full | WakeLockFlags.AcquireCausesWakeup | WakeLockFlags.OnAfterRelease, "AlrilixMessagingServiceWakeLock");
            wakeLock.Acquire();
            wakeLock.Release();
        }
    }


    /// <summary>
    /// Class used to generate notification IDs.
    /// </summary>
    class NotificationID
    {
        const string NOTIFICATION_ID = "com.xamarin.formsviewgroup.NOTIFICATION_ID";

        /// <summary>
        /// Reads the stored counter, which is 0 the first time, saves it plus one and returns the
        /// old value. Ids therefore go 0, 1, 2 across calls and restarts.
        /// </summary>
        internal static int Get(Context context)
        {
            var preferences = context.GetSharedPreferences(NOTIFICATION_ID, FileCreationMode.Private);
            var id = preferences.GetInt("id", 0);
            var editor = preferences.Edit();
            editor.PutInt("id", id + 1);
            editor.Apply();
            return id;
        }
    }
}
