// Stand-in for the Android SDK's Android.App namespace (and the IntentService and lifecycle
// parts the app uses): Application, Activity and Service bases whose lifecycle the Phone drives,
// the manifest attributes, AlertDialog and DialogFragment shown in Phone.Dialogs, notifications
// kept in Phone.Notifications, PendingIntent delivering its intent, KeyguardManager.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Stub;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public bool Debuggable { get; set; }
        public bool SupportsRtl { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string RoundIcon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public bool Exported { get; set; }
        public bool NoHistory { get; set; }
        public string TaskAffinity { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataHost { get; set; }
        public string DataPathPrefix { get; set; }
        public bool AutoVerify { get; set; }
    }

    public class Application : Context
    {
        static Application current;
        readonly List<IActivityLifecycleCallbacks> callbacks = new List<IActivityLifecycleCallbacks>();

        protected Application(IntPtr javaReference, JniHandleOwnership transfer)
        {
            MainLoop.Enter();
            current = this;
            AppResources.AppAssembly = GetType().Assembly;
        }

        /// <summary>The running app's Application (null before it is created).</summary>
        public static Context Context => current;

        public virtual void OnCreate() { }
        public virtual void OnTerminate() { }

        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => callbacks.Add(callback);
        public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => callbacks.Remove(callback);

        internal static void Dispatch(Action<IActivityLifecycleCallbacks> call)
        {
            if (current != null) foreach (var c in current.callbacks.ToList()) call(c);
        }

        public interface IActivityLifecycleCallbacks
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);
            void OnActivityDestroyed(Activity activity);
            void OnActivityPaused(Activity activity);
            void OnActivityResumed(Activity activity);
            void OnActivitySaveInstanceState(Activity activity, Bundle outState);
            void OnActivityStarted(Activity activity);
            void OnActivityStopped(Activity activity);
        }
    }

    public class Activity : Context
    {
        readonly ViewGroup content;
        internal bool started, resumed, finishing;

        public Activity()
        {
            MainLoop.Enter();
            if (AppResources.AppAssembly == null) AppResources.AppAssembly = GetType().Assembly;
            Window = new Window();
            content = new ViewGroup(this) { Id = Android.Resource.Id.Content };
        }

        public Intent Intent { get; set; }
        public Window Window { get; }
        /// <summary>
        /// Each read makes a new FragmentManager holding only this activity, while an Android
        /// activity keeps one FragmentManager for its whole lifetime.
        /// </summary>
        public FragmentManager FragmentManager => new FragmentManager(this);

        protected virtual void OnCreate(Bundle savedInstanceState) => Application.Dispatch(c => c.OnActivityCreated(this, savedInstanceState));
        protected virtual void OnResume() => Application.Dispatch(c => c.OnActivityResumed(this));
        protected virtual void OnPause() => Application.Dispatch(c => c.OnActivityPaused(this));
        protected virtual void OnDestroy() => Application.Dispatch(c => c.OnActivityDestroyed(this));
        protected virtual void OnNewIntent(Intent intent) { }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }

        /// <summary>Back key with no dialog open: the activity finishes.</summary>
        public virtual void OnBackPressed() => Finish();

        public View FindViewById(int id) => content.FindViewById(id);
        public void Finish() => Phone.Finish(this);
        /// <summary>
        /// Here this only finishes this activity; Android also finishes the other activities in the
        /// task and removes the task from the recent-tasks list.
        /// </summary>
        public void FinishAndRemoveTask() => Finish();
        public bool ShouldShowRequestPermissionRationale(string permission) => Phone.ShouldShowRationale(permission);
        public void RequestPermissions(string[] permissions, int requestCode) => Phone.RequestPermissions(this, permissions, requestCode);

        // Hooks for the Forms activity (start and stop are not overridden by the app).
        internal virtual void OnStarted(bool restart) { }
        internal virtual void OnStopped() { }

        internal void PerformCreate(Bundle state) => OnCreate(state);
        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);
        internal void PerformStart(bool restart) { started = true; Application.Dispatch(c => c.OnActivityStarted(this)); OnStarted(restart); }
        internal void PerformResume() { resumed = true; OnResume(); }
        internal void PerformPause() { resumed = false; OnPause(); }
        internal void PerformStop() { started = false; Application.Dispatch(c => c.OnActivityStopped(this)); OnStopped(); }
        internal void PerformDestroy() => OnDestroy();
    }

    public class Service : Context { }

    /// <summary>Here OnHandleIntent runs on the main loop (Android runs it on a worker thread).</summary>
    public abstract class IntentService : Service
    {
        protected abstract void OnHandleIntent(Intent intent);
        internal void Handle(Intent intent) => OnHandleIntent(intent);
    }

    public class FragmentManager : Java.Lang.Object
    {
        internal readonly Activity Activity;
        internal FragmentManager(Activity activity) { Activity = activity; }
    }

    public enum DialogFragmentStyle { Normal = 0 }

    /// <summary>Show runs OnCreate, OnCreateView and OnResume on the main loop and puts its dialog on the screen.</summary>
    public class DialogFragment : Java.Lang.Object
    {
        bool resumed, dismissed;

        public Dialog Dialog { get; private set; }
        public Context Context { get; private set; }
        public bool RetainInstance { get; set; }

        [Obsolete("deprecated")] public virtual void OnCreate(Bundle savedInstanceState) { }
        [Obsolete("deprecated")] public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
        [Obsolete("deprecated")] public virtual void OnResume() { }
        [Obsolete("deprecated")] public virtual void OnPause() { }

        /// <summary>
        /// Empty here, so style and theme have no effect, while Android applies them to the dialog
        /// it creates.
        /// </summary>
        public void SetStyle(DialogFragmentStyle style, int theme) { }

#pragma warning disable CS0618
        /// <summary>
        /// The tag is dropped here, whereas Android adds the fragment to the manager under that tag
        /// so it can be found again; a Dismiss before the posted action runs keeps OnCreate,
        /// OnCreateView or the showing from happening.
        /// </summary>
        public void Show(FragmentManager manager, string tag)
        {
            Context = manager.Activity;
            Dialog = new Dialog { Owner = this };
            MainLoop.Post(() =>
            {
                if (dismissed) return;
                OnCreate(null);
                var view = OnCreateView(new LayoutInflater(Context), null, null);
                if (dismissed) return;
                Dialog.ContentView = view;
                Dialog.Show();
                resumed = true;
                OnResume();
            });
        }

        public void Dismiss()
        {
            if (dismissed) return;
            dismissed = true;
            if (resumed) { resumed = false; OnPause(); }
            Dialog?.Dismiss();
        }
#pragma warning restore CS0618
    }

    /// <summary>A dialog on the screen; without its own message it shows the texts and buttons of its views.</summary>
    public class Dialog : Java.Lang.Object, IShownDialog
    {
        internal DialogFragment Owner;
        internal View ContentView;

        public string Title { get; private set; }
        public void SetTitle(string title) => Title = title;
        public event EventHandler CancelEvent;

        public virtual string Text => string.Join("\n", Views(ContentView).Where(v => !(v is Button)).Select(Describe).Where(s => !string.IsNullOrEmpty(s)));
        public virtual IReadOnlyList<string> Buttons => Views(ContentView).OfType<Button>().Select(b => b.Text).ToList();
        string IShownDialog.Input { get => null; set { } }
        public virtual void Tap(int button) => Views(ContentView).OfType<Button>().ElementAt(button).PerformClick();

        public void Cancel()
        {
            CancelEvent?.Invoke(this, EventArgs.Empty);
            if (Owner != null) Owner.Dismiss(); else Dismiss();
        }

        public void Show() { if (!Phone.Dialogs.Contains(this)) Phone.Dialogs.Add(this); }
        public void Dismiss() => Phone.Dialogs.Remove(this);

        static IEnumerable<View> Views(View v) =>
            v == null ? Enumerable.Empty<View>() : new[] { v }.Concat(v is ViewGroup g ? g.children.SelectMany(Views) : Enumerable.Empty<View>());

        static string Describe(View v) => v is TextView t ? t.Text : v is ImageView i && i.ImageName != null ? "[" + i.ImageName + "]" : null;
    }

    public class AlertDialog : Dialog
    {
        readonly List<(int Which, string Text, EventHandler<DialogClickEventArgs> Handler)> buttons = new List<(int, string, EventHandler<DialogClickEventArgs>)>();
        string message;

        public void SetMessage(string message) => this.message = message;

        public void SetButton(int whichButton, string text, EventHandler<DialogClickEventArgs> handler)
        {
            buttons.RemoveAll(b => b.Which == whichButton);
            buttons.Add((whichButton, text, handler));
        }

        public override string Text => message;
        public override IReadOnlyList<string> Buttons => buttons.Select(b => b.Text).ToList();

        /// <summary>A button closes the dialog, then its handler runs.</summary>
        public override void Tap(int button)
        {
            var b = buttons[button];
            Dismiss();
            b.Handler?.Invoke(this, new DialogClickEventArgs(b.Which));
        }

        public class Builder
        {
            /// <summary>
            /// The context is ignored, and the builder offers only Create, which returns a fresh
            /// empty AlertDialog; Android's builder takes the dialog's theme from the context.
            /// </summary>
            public Builder(Context context) { }
            public AlertDialog Create() => new AlertDialog();
        }
    }

    public enum NotificationImportance { High = 4 }
    public enum NotificationVisibility { Public = 1 }
    public enum NotificationPriority { High = 1 }
    [Flags] public enum NotificationDefaults { All = -1 }
    [Flags] public enum PendingIntentFlags { UpdateCurrent = 0x8000000, Immutable = 0x4000000 }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; Importance = importance; }
        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public NotificationVisibility LockscreenVisibility { get; set; }
    }

    /// <summary>A built notification, as NotificationCompat.Builder filled it in.</summary>
    public class Notification : Java.Lang.Object
    {
        public int Id { get; internal set; }
        public string ChannelId { get; internal set; }
        public int SmallIcon { get; internal set; }
        public string Title { get; internal set; }
        public string Text { get; internal set; }
        public string BigTitle { get; internal set; }
        public List<string> Lines { get; } = new List<string>();
        public PendingIntent ContentIntent { get; internal set; }
        public bool AutoCancel { get; internal set; }
        public int Visibility { get; internal set; }
        public int Priority { get; internal set; }
        public int Defaults { get; internal set; }
        public List<Action> Actions { get; } = new List<Action>();
        public List<Action> WearableActions { get; } = new List<Action>();

        public class Action : Java.Lang.Object
        {
            public int Icon { get; internal set; }
            public string Title { get; internal set; }
            public PendingIntent Intent { get; internal set; }
        }
    }

    public class NotificationManager : Java.Lang.Object
    {
        public void CreateNotificationChannel(NotificationChannel channel)
        {
            Phone.NotificationChannels.RemoveWhere(c => c.Id == channel.Id);
            Phone.NotificationChannels.Add(channel);
        }

        /// <summary>As from Android 8 on, a notification for a channel nobody created is not shown.</summary>
        public void Notify(int id, Notification notification)
        {
            if (!Phone.NotificationChannels.Any(c => c.Id == notification.ChannelId))
            {
                Android.Util.Log.Add('E', "NotificationService", $"No Channel found for notification {id}, channel {notification.ChannelId}");
                return;
            }
            notification.Id = id;
            Phone.Notifications.RemoveWhere(n => n.Id == id);
            Phone.Notifications.Add(notification);
        }

        public void Cancel(int id) => Phone.Notifications.RemoveWhere(n => n.Id == id);
    }

    /// <summary>Send delivers the intent on the main loop: to an activity (started or given OnNewIntent) or to a service.</summary>
    public class PendingIntent : Java.Lang.Object
    {
        readonly bool service;
        PendingIntent(Intent intent, int requestCode, bool service) { Intent = intent; RequestCode = requestCode; this.service = service; }

        public Intent Intent { get; }
        public int RequestCode { get; }

        /// <summary>
        /// Context and flags are ignored and every call makes a new PendingIntent; on Android an
        /// equal intent with the same request code gives back the existing one, which flags such as
        /// UpdateCurrent then update.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent, requestCode, false);
        public static PendingIntent GetService(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent, requestCode, true);

        /// <summary>
        /// For a service intent this makes a new instance of ComponentClass on each Send and calls
        /// only OnHandleIntent, unlike an Android IntentService, which also runs its service
        /// lifecycle around the call.
        /// </summary>
        public void Send() => MainLoop.Post(() =>
        {
            if (!service) { Phone.StartActivity(Intent); return; }
            var s = (Service)Activator.CreateInstance(Intent.ComponentClass);
            (s as IntentService)?.Handle(Intent);
        });
    }

    public class KeyguardManager : Java.Lang.Object
    {
        public bool IsKeyguardSecure => Phone.KeyguardSecure;
    }
}
