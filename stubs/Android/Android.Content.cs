// Stand-in for the Android SDK's Android.Content, Android.Content.PM and Android.Content.Res
// namespaces: Context (system services, strings from the app's Resources/values, shared
// preferences kept as files in the app's data folder, starting activities through the Phone),
// Intent, the clipboard, the package manager's answer for links (a browser), and resources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Stub;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string NotificationService = "notification";
        public const string ClipboardService = "clipboard";
        public const string VibratorService = "vibrator";
        public const string VibratorManagerService = "vibrator_manager";
        public const string FingerprintService = "fingerprint";
        public const string KeyguardService = "keyguard";
        public const string PowerService = "power";
        public const string InputMethodService = "input_method";

        /// <summary>
        /// Falls back to this context when no Application has been created yet; on Android an
        /// application context always exists.
        /// </summary>
        public Context ApplicationContext => Android.App.Application.Context ?? this;
        public string PackageName => AppResources.PackageName;
        public PackageManager PackageManager => new PackageManager();
        public Looper MainLooper => Looper.MainLooper;

        public string GetString(int resId) => AppResources.Value("String", resId);

        /// <summary>
        /// The mode is ignored and each call returns a new object that rereads the file on every
        /// query, where Android hands back one cached instance per name and reads from memory.
        /// </summary>
        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => new SharedPreferences(name);

        public Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case NotificationService: return new Android.App.NotificationManager();
                case ClipboardService: return new ClipboardManager();
                case VibratorService: return new Vibrator();
                case VibratorManagerService: return new VibratorManager();
                case FingerprintService: return new Android.Hardware.Fingerprints.FingerprintManager();
                case KeyguardService: return new Android.App.KeyguardManager();
                case PowerService: return new PowerManager();
                case InputMethodService: return new Android.Views.InputMethods.InputMethodManager();
                default: return null;
            }
        }

        /// <summary>As on Android, the activity starts after the current main-loop action; other intents leave the app (Phone.Opened).</summary>
        public void StartActivity(Intent intent)
        {
            if (intent.ComponentClass == null) Phone.StartActivity(intent);
            else MainLoop.Post(() => Phone.StartActivity(intent));
        }

        public Permission CheckSelfPermission(string permission) => Phone.IsGranted(permission) ? Permission.Granted : Permission.Denied;
    }

    public enum FileCreationMode { Private = 0 }

    [Flags]
    public enum ActivityFlags { LaunchedFromHistory = 0x100000, ClearTop = 0x4000000, NewTask = 0x10000000 }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraInitialIntents = "android.intent.extra.INITIAL_INTENTS";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        public Intent() { }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context packageContext, System.Type type) { ComponentClass = type; }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string Type { get; private set; }
        public string Package { get; private set; }
        public ActivityFlags Flags { get; set; }
        public ComponentName Component { get; private set; }
        /// <summary>The app's activity or service class the intent is for (null for other apps).</summary>
        public System.Type ComponentClass { get; set; }
        /// <summary>Null until an extra is put, as on Android.</summary>
        public Bundle Extras { get; private set; }

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetType(string type) { Type = type; return this; }
        public Intent SetPackage(string packageName) { Package = packageName; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent SetComponent(ComponentName component) { Component = component; return this; }
        public Intent PutExtra(string name, object value) { (Extras ??= new Bundle()).Put(name, value); return this; }
        public Intent PutExtras(Bundle extras) { (Extras ??= new Bundle()).PutAll(extras); return this; }

        public static Intent CreateChooser(Intent target, string title) =>
            new Intent { Action = ActionChooser }.PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);

        public override string ToString()
        {
            var parts = new List<string>();
            if (Action != null) parts.Add("act=" + Action);
            if (Data != null) parts.Add("dat=" + Data);
            if (Type != null) parts.Add("typ=" + Type);
            if (Flags != 0) parts.Add("flg=" + Flags);
            if (Package != null) parts.Add("pkg=" + Package);
            if (Component != null || ComponentClass != null) parts.Add("cmp=" + (Component?.ToString() ?? ComponentClass.FullName));
            if (Extras != null) parts.Add("extras=" + Extras);
            return "Intent { " + string.Join(" ", parts) + " }";
        }
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(string pkg, string cls) { PackageName = pkg; ClassName = cls; }
        public string PackageName { get; }
        public string ClassName { get; }
        public override string ToString() => PackageName + "/" + ClassName;
    }

    public enum DialogButtonType { Positive = -1, Negative = -2, Neutral = -3 }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    public class ClipData : Java.Lang.Object
    {
        ClipData(string label, string text) { Label = label; Text = text; }
        public string Label { get; }
        public string Text { get; }
        public static ClipData NewPlainText(string label, string text) => new ClipData(label, text);
    }

    /// <summary>The clipboard is Phone.Clipboard.</summary>
    public class ClipboardManager : Java.Lang.Object
    {
        public ClipData PrimaryClip
        {
            // Never null here: with nothing copied this gives a clip with null text, while Android
            // returns null.
            get => ClipData.NewPlainText(Phone.ClipboardLabel, Phone.Clipboard);
            set { Phone.ClipboardLabel = value?.Label; Phone.Clipboard = value?.Text; }
        }

        public string Text
        {
            get => Phone.Clipboard;
            set { Phone.ClipboardLabel = null; Phone.Clipboard = value; }
        }
    }

    public interface ISharedPreferences
    {
        bool Contains(string key);
        int GetInt(string key, int defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor Remove(string key);
        void Apply();
    }

    /// <summary>Kept as DATA/shared_prefs/NAME.xml in Android's format (&lt;map&gt;&lt;int name=".." value=".."/&gt;&lt;/map&gt;).</summary>
    sealed class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
    {
        static readonly object fileLock = new object();
        readonly string path;
        readonly Dictionary<string, XElement> changes = new Dictionary<string, XElement>();

        public SharedPreferences(string name) { path = Path.Combine(Phone.DataFolder, "shared_prefs", name + ".xml"); }

        Dictionary<string, XElement> Load()
        {
            lock (fileLock)
                return File.Exists(path) ? XDocument.Load(path).Root.Elements().ToDictionary(e => (string)e.Attribute("name")) : new Dictionary<string, XElement>();
        }

        public bool Contains(string key) => Load().ContainsKey(key);
        public int GetInt(string key, int defValue) => Load().TryGetValue(key, out var e) && e.Name == "int" ? (int)e.Attribute("value") : defValue;
        public ISharedPreferencesEditor Edit() => new SharedPreferences(Path.GetFileNameWithoutExtension(path));

        public ISharedPreferencesEditor PutInt(string key, int value) { changes[key] = new XElement("int", new XAttribute("name", key), new XAttribute("value", value)); return this; }
        public ISharedPreferencesEditor Remove(string key) { changes[key] = null; return this; }

        /// <summary>
        /// The file is written before Apply returns; Android's Apply updates memory at once and
        /// writes to disk in the background.
        /// </summary>
        public void Apply()
        {
            lock (fileLock)
            {
                var map = Load();
                foreach (var c in changes) { if (c.Value == null) map.Remove(c.Key); else map[c.Key] = c.Value; }
                changes.Clear();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                new XDocument(new XElement("map", map.Values)).Save(path);
            }
        }
    }
}

namespace Android.Content.PM
{
    [Flags] public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400 }
    public enum ScreenOrientation { Portrait = 1 }
    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }
    public enum Permission { Denied = -1, Granted = 0 }

    public class ApplicationInfo : Java.Lang.Object { public string PackageName { get; internal set; } }
    public class ActivityInfo : Java.Lang.Object
    {
        public string Name { get; internal set; }
        public ApplicationInfo ApplicationInfo { get; internal set; }
    }
    public class ResolveInfo : Java.Lang.Object { public ActivityInfo ActivityInfo { get; internal set; } }

    /// <summary>The phone has one other app that opens links: a browser for http and https.</summary>
    public class PackageManager : Java.Lang.Object
    {
        public const string BrowserPackage = "com.android.browser";

        public IList<ResolveInfo> QueryIntentActivities(Intent intent, int flags)
        {
            var list = new List<ResolveInfo>();
            var url = intent.Data?.ToString() ?? "";
            if (intent.Action == Intent.ActionView && (url.StartsWith("http://") || url.StartsWith("https://")))
                list.Add(new ResolveInfo { ActivityInfo = new ActivityInfo { Name = BrowserPackage + ".BrowserActivity", ApplicationInfo = new ApplicationInfo { PackageName = BrowserPackage } } });
            return list;
        }
    }
}

namespace Android.Content.Res
{
    /// <summary>Colors come from the app's Resources/values (&lt;color name=".."&gt;#RRGGBB&lt;/color&gt;).</summary>
    public class Resources : Java.Lang.Object
    {
        public Android.Graphics.Color GetColor(int id, object theme) => Android.Graphics.Color.Parse(AppResources.Value("Color", id));
    }

    public class ColorStateList : Java.Lang.Object
    {
        public ColorStateList(int[][] states, int[] colors) { States = states; Colors = colors; }
        public int[][] States { get; }
        public int[] Colors { get; }
    }
}
