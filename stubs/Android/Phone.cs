// Stand-in for the phone around the app (the Android system, its screen and its sensors): the
// host starts the app through it, and it keeps what the phone shows (dialogs, toasts, snackbars,
// notifications, the clipboard, opened links and shares, vibrations, the permission prompt) so
// the host can print them and a person can answer or tap them. Also reads the app's resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Firebase.Messaging;
using Google.Android.Material.Snackbar;

namespace Android.Stub
{
    /// <summary>A dialog on the screen: an AlertDialog, a dialog fragment, or a Xamarin.Forms alert, action sheet or prompt.</summary>
    public interface IShownDialog
    {
        string Title { get; }
        /// <summary>The message, or the visible texts of the dialog's views, one a line.</summary>
        string Text { get; }
        IReadOnlyList<string> Buttons { get; }
        /// <summary>The text field of a prompt; null when the dialog has none.</summary>
        string Input { get; set; }
        /// <summary>Taps the button with that index in Buttons.</summary>
        void Tap(int button);
        /// <summary>Back key or a touch outside.</summary>
        void Cancel();
    }

    /// <summary>A list the host reads while the app's threads add to it.</summary>
    public sealed class ShownList<T> : IEnumerable<T>
    {
        readonly List<T> items = new List<T>();
        internal void Add(T item) { lock (items) items.Add(item); }
        internal void Remove(T item) { lock (items) items.Remove(item); }
        internal void RemoveWhere(Predicate<T> match) { lock (items) items.RemoveAll(match); }
        public void Clear() { lock (items) items.Clear(); }
        public int Count { get { lock (items) return items.Count; } }
        public T this[int i] { get { lock (items) return items[i]; } }
        public IEnumerator<T> GetEnumerator() { lock (items) return items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A permission prompt waiting for the person's answer.</summary>
    public sealed class PermissionRequest
    {
        public Activity Activity { get; internal set; }
        public string[] Permissions { get; internal set; }
        public int RequestCode { get; internal set; }
    }

    public static class Phone
    {
        static readonly List<Activity> activities = new List<Activity>();
        static readonly HashSet<string> granted = new HashSet<string>(), deniedBefore = new HashSet<string>();

        // ---- what the phone shows ----
        public static ShownList<IShownDialog> Dialogs { get; } = new ShownList<IShownDialog>();
        public static ShownList<string> Toasts { get; } = new ShownList<string>();
        public static ShownList<Snackbar> Snackbars { get; } = new ShownList<Snackbar>();
        public static ShownList<Notification> Notifications { get; } = new ShownList<Notification>();
        public static ShownList<NotificationChannel> NotificationChannels { get; } = new ShownList<NotificationChannel>();
        /// <summary>Intents started outside the app: shares, links opened in the browser, choosers.</summary>
        public static ShownList<Intent> Opened { get; } = new ShownList<Intent>();
        /// <summary>Length in milliseconds of each vibration.</summary>
        public static ShownList<long> Vibrations { get; } = new ShownList<long>();
        public static string Clipboard { get; internal set; }
        public static string ClipboardLabel { get; internal set; }
        public static int ScreenWakeups { get; internal set; }
        public static bool KeyboardShown { get; set; }

        // ---- the device's settings ----
        public static bool KeyguardSecure { get; set; } = true;
        public static bool FingerprintEnrolled { get; set; } = true;
        /// <summary>Folder holding the app's Resources/values, Resources/layout and AndroidManifest.xml
        /// (or Properties/AndroidManifest.xml). Default: the program's folder.</summary>
        public static string ResourceRoot { get; set; } = AppContext.BaseDirectory;
        /// <summary>The app's data folder, as Environment.SpecialFolder.Personal gives it.</summary>
        public static string DataFolder => Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        // ---- starting the app ----

        /// <summary>Creates the app's Application subclass as Android does and calls OnCreate.</summary>
        public static Application StartApplication(Type applicationType)
        {
            MainLoop.Enter();
            var app = (Application)Activator.CreateInstance(applicationType, IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer);
            app.OnCreate();
            return app;
        }

        /// <summary>
        /// Starts an activity as the system does. An intent naming an activity class of the app goes
        /// to its running instance (OnNewIntent) when its launch mode or ClearTop says so, else a new
        /// instance is created (OnCreate, start, OnResume). Any other intent leaves the app and is
        /// kept in Opened. Returns the activity that took the intent, or null.
        /// </summary>
        public static Activity StartActivity(Intent intent)
        {
            var type = intent.ComponentClass;
            if (type == null || !typeof(Activity).IsAssignableFrom(type)) { Opened.Add(intent); return null; }
            MainLoop.Enter();
            var top = CurrentActivity;
            var running = activities.LastOrDefault(a => a.GetType() == type && !a.finishing);
            var mode = type.GetCustomAttribute<ActivityAttribute>()?.LaunchMode ?? LaunchMode.Multiple;
            if (running != null && (mode != LaunchMode.Multiple || (intent.Flags & ActivityFlags.ClearTop) != 0))
            {
                foreach (var above in activities.SkipWhile(a => a != running).Skip(1).ToList()) above.Finish();
                if (top != null && top != running && top.resumed) top.PerformPause();
                if (running.resumed) running.PerformPause();
                running.PerformNewIntent(intent);
                if (!running.started) running.PerformStart(true);
                running.PerformResume();
                return running;
            }
            if (top != null && top.resumed) top.PerformPause();
            var activity = (Activity)Activator.CreateInstance(type);
            activity.Intent = intent;
            activities.Add(activity);
            activity.PerformCreate(null);
            if (!activity.finishing) activity.PerformStart(false);
            if (!activity.finishing) activity.PerformResume();
            return activity;
        }

        /// <summary>The activity on top (the one the person sees when the app is in front).</summary>
        public static Activity CurrentActivity => activities.LastOrDefault(a => !a.finishing);
        public static IReadOnlyList<Activity> Activities => activities.ToList();
        /// <summary>True while the top activity is resumed.</summary>
        public static bool InForeground => CurrentActivity?.resumed == true;

        /// <summary>Home key: the top activity is paused and stopped.</summary>
        public static void Sleep()
        {
            var a = CurrentActivity;
            if (a == null) return;
            if (a.resumed) a.PerformPause();
            if (a.started) a.PerformStop();
        }

        /// <summary>Back to the app from the recent apps: the top activity restarts and resumes.</summary>
        public static void Resume()
        {
            var a = CurrentActivity;
            if (a == null) return;
            if (!a.started) a.PerformStart(true);
            if (!a.resumed) a.PerformResume();
        }

        /// <summary>Back key: closes the top dialog if one is open, else goes to the top activity.</summary>
        public static void Back()
        {
            if (Dialogs.Count > 0) Dialogs[Dialogs.Count - 1].Cancel();
            else CurrentActivity?.OnBackPressed();
        }

        internal static void Finish(Activity activity)
        {
            if (activity.finishing) return;
            activity.finishing = true;
            MainLoop.Post(() =>
            {
                if (activity.resumed) activity.PerformPause();
                if (activity.started) activity.PerformStop();
                activity.PerformDestroy();
                activities.Remove(activity);
                var top = CurrentActivity;
                if (top != null && top.started && !top.resumed) top.PerformResume();
            });
        }

        /// <summary>
        /// A Firebase data message arrives: the app's FirebaseMessagingService subclass gets
        /// OnMessageReceived on a worker thread, as Firebase calls it. The task ends when it returns.
        /// </summary>
        public static Task DeliverPush(IDictionary<string, string> data, long? sentTimeMillis = null)
        {
            var type = AppTypes().FirstOrDefault(t => typeof(FirebaseMessagingService).IsAssignableFrom(t) && !t.IsAbstract)
                ?? throw new InvalidOperationException("The app has no FirebaseMessagingService.");
            var message = new RemoteMessage(data, sentTimeMillis ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            return Task.Run(() => ((FirebaseMessagingService)Activator.CreateInstance(type)).OnMessageReceived(message));
        }

        /// <summary>Taps a posted notification (action &lt; 0) or one of its action buttons.</summary>
        public static bool TapNotification(int id, int action = -1)
        {
            var n = Notifications.FirstOrDefault(x => x.Id == id);
            if (n == null) return false;
            var pending = action < 0 ? n.ContentIntent : n.Actions[action].Intent;
            if (action < 0 && n.AutoCancel) Notifications.Remove(n);
            pending?.Send();
            return true;
        }

        // ---- permissions ----

        public static PermissionRequest PendingPermission { get; private set; }
        public static bool IsGranted(string permission) { lock (granted) return granted.Contains(permission); }

        internal static bool ShouldShowRationale(string permission) { lock (granted) return deniedBefore.Contains(permission) && !granted.Contains(permission); }

        internal static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            if (permissions.All(IsGranted))
            {
                MainLoop.Post(() => activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => Permission.Granted).ToArray()));
                return;
            }
            // The system's prompt covers the activity until the person answers.
            if (activity.resumed) activity.PerformPause();
            PendingPermission = new PermissionRequest { Activity = activity, Permissions = permissions, RequestCode = requestCode };
        }

        /// <summary>The person answers the permission prompt; the activity gets OnRequestPermissionsResult and resumes.</summary>
        public static bool AnswerPermission(bool allow)
        {
            var r = PendingPermission;
            if (r == null) return false;
            PendingPermission = null;
            lock (granted) foreach (var p in r.Permissions) (allow ? granted : deniedBefore).Add(p);
            r.Activity.OnRequestPermissionsResult(r.RequestCode, r.Permissions, r.Permissions.Select(p => allow ? Permission.Granted : Permission.Denied).ToArray());
            if (!r.Activity.finishing && r.Activity.started && !r.Activity.resumed) r.Activity.PerformResume();
            return true;
        }

        // ---- fingerprint sensor ----

        /// <summary>True while the app listens for a finger.</summary>
        public static bool FingerprintListening => Android.Hardware.Fingerprints.FingerprintManager.Listening;

        /// <summary>The person touches the sensor with an enrolled finger (ok) or another one. False when nothing listens.</summary>
        public static bool TouchFingerprint(bool ok) => Android.Hardware.Fingerprints.FingerprintManager.Touch(ok);

        internal static IEnumerable<Type> AppTypes()
        {
            var asm = AppResources.AppAssembly;
            return asm == null ? Enumerable.Empty<Type>() : asm.GetTypes();
        }
    }

    /// <summary>The app's resources: ids from its Resource class, values and layouts from its Resources folder.</summary>
    internal static class AppResources
    {
        internal static Assembly AppAssembly;
        static Dictionary<string, string> values;
        static readonly XNamespace android = "http://schemas.android.com/apk/res/android";

        static string Dir(string sub) => Path.Combine(Phone.ResourceRoot, "Resources", sub);

        static Type Kind(string kind)
        {
            var asms = AppAssembly != null ? new[] { AppAssembly } : AppDomain.CurrentDomain.GetAssemblies().Where(a => a != typeof(AppResources).Assembly).ToArray();
            foreach (var asm in asms)
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                var t = types.FirstOrDefault(x => x.Name == "Resource" && x.GetNestedType(kind) != null);
                if (t != null) return t.GetNestedType(kind);
            }
            return null;
        }

        static IEnumerable<FieldInfo> Fields(string kind) =>
            Kind(kind)?.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)) ?? Enumerable.Empty<FieldInfo>();

        internal static string Name(string kind, int id) => Fields(kind).FirstOrDefault(f => (int)f.GetValue(null) == id)?.Name;

        internal static int Id(string kind, string name) =>
            (int?)Fields(kind).FirstOrDefault(f => f.Name == name)?.GetValue(null) ?? throw new InvalidOperationException($"Resource.{kind}.{name} does not exist.");

        /// <summary>Value of a string or color resource ("String", "Color") by id.</summary>
        internal static string Value(string kind, int id) =>
            Lookup(kind.ToLowerInvariant(), Name(kind, id) ?? throw new InvalidOperationException($"No Resource.{kind} has the id {id}."));

        internal static string Lookup(string kind, string name)
        {
            if (values == null)
            {
                var map = new Dictionary<string, string>();
                if (Directory.Exists(Dir("values")))
                    foreach (var file in Directory.GetFiles(Dir("values"), "*.xml"))
                        foreach (var e in XDocument.Load(file).Root.Elements())
                            map[e.Name.LocalName + "/" + (string)e.Attribute("name")] = e.Value.Trim();
                values = map;
            }
            if (!values.TryGetValue(kind + "/" + name, out var v))
                throw new InvalidOperationException($"Resource {kind}/{name} is not in {Dir("values")}.");
            if (v.StartsWith("@") && v.Contains("/")) return Lookup(v.Substring(1, v.IndexOf('/') - 1), v.Substring(v.IndexOf('/') + 1));
            if (v.Length > 1 && v.StartsWith("\"") && v.EndsWith("\"")) v = v.Substring(1, v.Length - 2);
            return Regex.Replace(v, @"\\(.)", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value);
        }

        /// <summary>Text of an android:text attribute: a literal or a @string reference.</summary>
        internal static string Text(XElement e)
        {
            var t = (string)e.Attribute(android + "text");
            return t != null && t.StartsWith("@string/") ? Lookup("string", t.Substring(8)) : t;
        }

        internal static XElement Layout(int id)
        {
            var name = Name("Layout", id) ?? throw new InvalidOperationException($"No Resource.Layout has the id {id}.");
            return XDocument.Load(Path.Combine(Dir("layout"), name + ".xml")).Root;
        }

        internal static int? ViewId(XElement e)
        {
            var id = (string)e.Attribute(android + "id");
            return id == null ? (int?)null : Id("Id", id.Substring(id.IndexOf('/') + 1));
        }

        internal static string PackageName
        {
            get
            {
                foreach (var f in new[] { "AndroidManifest.xml", Path.Combine("Properties", "AndroidManifest.xml") })
                {
                    var path = Path.Combine(Phone.ResourceRoot, f);
                    if (File.Exists(path)) return (string)XDocument.Load(path).Root.Attribute("package");
                }
                return AppAssembly?.GetName().Name.ToLowerInvariant();
            }
        }
    }
}
