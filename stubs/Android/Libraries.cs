// Stand-in for the libraries the app uses beside the SDK: AndroidX.Core.App (NotificationCompat,
// ActivityCompat), Google.Android.Material.Snackbar (kept in Phone.Snackbars), Firebase (a
// messaging service base the host delivers pushes to, an instance id made once per data folder,
// dynamic links that never hold a link), Google Play services (always available, tasks whose
// listeners run on the main loop), Plugin.CurrentActivity, and ZXing.Net.Mobile's Android
// entry points (nothing to do here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Stub;

namespace AndroidX.Core.App
{
    public class NotificationCompat : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            internal readonly Notification Notification = new Notification();

            public Builder(Context context, string channelId) { Notification.ChannelId = channelId; }

            public Builder SetDefaults(int defaults) { Notification.Defaults = defaults; return this; }
            public Builder SetSmallIcon(int icon) { Notification.SmallIcon = icon; return this; }
            public Builder SetContentTitle(string title) { Notification.Title = title; return this; }
            public Builder SetContentText(string text) { Notification.Text = text; return this; }
            public Builder SetAutoCancel(bool autoCancel) { Notification.AutoCancel = autoCancel; return this; }
            public Builder SetContentIntent(PendingIntent intent) { Notification.ContentIntent = intent; return this; }
            public Builder SetVisibility(int visibility) { Notification.Visibility = visibility; return this; }
            public Builder SetPriority(int priority) { Notification.Priority = priority; return this; }
            /// <summary>
            /// The style is copied into the notification at once, so lines added to it afterwards
            /// are lost and a null style throws; AndroidX keeps the style, applies it when the
            /// notification is built, and takes null to clear it.
            /// </summary>
            public Builder SetStyle(Style style) { style.Apply(Notification); return this; }
            public Builder AddAction(int icon, string title, PendingIntent intent) { Notification.Actions.Add(new Action(icon, title, intent)); return this; }
            public Builder Extend(IExtender extender) => extender.Extend(this);
            /// <summary>
            /// Each call returns the same Notification object, which later setter calls keep
            /// changing; AndroidX builds a new notification each time.
            /// </summary>
            public Notification Build() => Notification;
        }

        public abstract class Style : Java.Lang.Object
        {
            internal abstract void Apply(Notification notification);
        }

        public class InboxStyle : Style
        {
            readonly List<string> lines = new List<string>();
            string title;
            public InboxStyle AddLine(string line) { lines.Add(line); return this; }
            public InboxStyle SetBigContentTitle(string title) { this.title = title; return this; }
            internal override void Apply(Notification n) { n.Lines.AddRange(lines); n.BigTitle = title; }
        }

        public class Action : Notification.Action
        {
            internal Action(int icon, string title, PendingIntent intent) { Icon = icon; Title = title; Intent = intent; }

            public class Builder
            {
                readonly Action action;
                public Builder(int icon, string title, PendingIntent intent) { action = new Action(icon, title, intent); }
                public Action Build() => action;
            }
        }

        public interface IExtender
        {
            Builder Extend(Builder builder);
        }

        /// <summary>Its actions go to Notification.WearableActions.</summary>
        public class WearableExtender : Java.Lang.Object, IExtender
        {
            readonly List<Action> actions = new List<Action>();
            public WearableExtender AddAction(Action action) { actions.Add(action); return this; }
            public Builder Extend(Builder builder) { builder.Notification.WearableActions.AddRange(actions); return builder; }
        }
    }

    public static class ActivityCompat
    {
        /// <summary>Finishes the activity (its task holds only it here).</summary>
        public static void FinishAffinity(Activity activity) => activity.Finish();
    }
}

namespace Google.Android.Material.Snackbar
{
    /// <summary>Show puts it in Phone.Snackbars; the host taps its action with PerformAction.</summary>
    public class Snackbar : Java.Lang.Object
    {
        public const int LengthIndefinite = -2;

        readonly global::Android.Views.View view;
        Action<global::Android.Views.View> action;

        Snackbar(global::Android.Views.View view, string text, int duration) { this.view = view; Text = text; Duration = duration; }

        public string Text { get; }
        public int Duration { get; }
        public string ActionText { get; private set; }

        public static Snackbar Make(global::Android.Views.View view, string text, int duration) => new Snackbar(view, text, duration);

        public Snackbar SetAction(string text, Action<global::Android.Views.View> clickHandler) { ActionText = text; action = clickHandler; return this; }
        /// <summary>
        /// Duration is never used: the snackbar stays in Phone.Snackbars until Dismiss or
        /// PerformAction, where a Material snackbar of short or long length dismisses itself;
        /// showing it twice adds it twice.
        /// </summary>
        public void Show() => Phone.Snackbars.Add(this);
        public void Dismiss() => Phone.Snackbars.Remove(this);

        /// <summary>The person taps the action: the snackbar goes away and the action runs.</summary>
        public void PerformAction()
        {
            Dismiss();
            action?.Invoke(view);
        }
    }
}

namespace Firebase.Messaging
{
    public class RemoteMessage : Java.Lang.Object
    {
        public RemoteMessage(IDictionary<string, string> data, long sentTime) { Data = data; SentTime = sentTime; }
        public IDictionary<string, string> Data { get; }
        /// <summary>Milliseconds since 1970.</summary>
        public long SentTime { get; }
    }

    /// <summary>Phone.DeliverPush creates the app's subclass and calls OnMessageReceived.</summary>
    public class FirebaseMessagingService : Service
    {
        public virtual void OnMessageReceived(RemoteMessage message) { }
        public virtual void OnNewToken(string token) { }
    }
}

namespace Firebase.Iid
{
    public interface IInstanceIdResult
    {
        string Token { get; }
    }

    /// <summary>The token is made once per data folder (DATA/.firebase_token) and kept.</summary>
    public class FirebaseInstanceId : Java.Lang.Object
    {
        static readonly object fileLock = new object();
        FirebaseInstanceId() { }

        public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();

        public global::Android.Gms.Tasks.Task GetInstanceId()
        {
            var path = Path.Combine(Phone.DataFolder, ".firebase_token");
            string token;
            lock (fileLock)
            {
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(Phone.DataFolder);
                    File.WriteAllText(path, Convert.ToBase64String(RandomNumberGenerator.GetBytes(96)).Replace('+', '-').Replace('/', '_').TrimEnd('='));
                }
                token = File.ReadAllText(path).Trim();
            }
            return new global::Android.Gms.Tasks.Task(new Result { Token = token });
        }

        sealed class Result : Java.Lang.Object, IInstanceIdResult
        {
            public string Token { get; set; }
        }
    }
}

namespace Firebase.DynamicLinks
{
    public class PendingDynamicLinkData : Java.Lang.Object
    {
        PendingDynamicLinkData() { }
        public global::Android.Net.Uri Link { get; }
    }

    /// <summary>No intent carries a dynamic link here: the task succeeds with no result.</summary>
    public class FirebaseDynamicLinks : Java.Lang.Object
    {
        FirebaseDynamicLinks() { }
        public static FirebaseDynamicLinks Instance { get; } = new FirebaseDynamicLinks();
        public global::Android.Gms.Tasks.Task GetDynamicLink(Intent intent) => new global::Android.Gms.Tasks.Task(null);
    }
}

namespace Android.Gms.Tasks
{
    public interface IOnSuccessListener
    {
        void OnSuccess(Java.Lang.Object result);
    }

    public interface IOnFailureListener
    {
        void OnFailure(Java.Lang.Exception e);
    }

    /// <summary>A task that has already succeeded; a success listener runs on the main loop.</summary>
    public class Task : Java.Lang.Object
    {
        internal Task(Java.Lang.Object result) { Result = result; }
        internal Java.Lang.Object Result { get; }

        public Task AddOnSuccessListener(IOnSuccessListener listener) { MainLoop.Post(() => listener.OnSuccess(Result)); return this; }
        /// <summary>
        /// The listener is dropped; every task here has already succeeded, so Play services would
        /// not call it either.
        /// </summary>
        public Task AddOnFailureListener(IOnFailureListener listener) => this;
    }
}

namespace Android.Gms.Extensions
{
    public static class TasksExtensions
    {
        public static System.Threading.Tasks.Task<T> AsAsync<T>(this Android.Gms.Tasks.Task task) where T : class =>
            System.Threading.Tasks.Task.FromResult(task.Result as T);
    }
}

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0;
    }

    /// <summary>Google Play services are present and up to date.</summary>
    public class GoogleApiAvailability : Java.Lang.Object
    {
        GoogleApiAvailability() { }
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();
        public int IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;
        public bool IsUserResolvableError(int errorCode) => false;
        public string GetErrorString(int errorCode) => errorCode == ConnectionResult.Success ? "SUCCESS" : "UNKNOWN_ERROR_CODE(" + errorCode + ")";
    }
}

namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity
    {
        Activity Activity { get; set; }
        void Init(Activity activity, Bundle bundle);
    }

    public static class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new Holder();

        sealed class Holder : ICurrentActivity
        {
            public Activity Activity { get; set; }
            /// <summary>
            /// The bundle is ignored and nothing follows later activities: Activity stays what was
            /// last passed or set, whereas the plugin also registers lifecycle callbacks to track
            /// the current activity.
            /// </summary>
            public void Init(Activity activity, Bundle bundle) => Activity = activity;
        }
    }
}

namespace ZXing.Net.Mobile.Android
{
    public static class PermissionsHandler
    {
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, global::Android.Content.PM.Permission[] grantResults) { }
    }
}

namespace ZXing.Net.Mobile.Forms.Android
{
    public static class Platform
    {
        public static void Init() { }
    }
}
