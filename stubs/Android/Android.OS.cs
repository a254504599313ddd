// Stand-in for the Android SDK's Android.OS namespace and the small ones beside it (Android.Runtime,
// Android.Util, Android.Net, Android.Text.Format, Android.Resource, Android.Manifest): Bundle keeps
// what is put, Handler/Looper post to the one main loop, Build says SDK 33, LocaleList answers
// from the .NET culture, Log keeps its lines for "logcat -d", vibrations and wake-ups are counted
// in the Phone.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.Stub;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> map = new Dictionary<string, object>();

        internal void Put(string key, object value) => map[key] = value;
        internal void PutAll(Bundle other) { foreach (var kv in other.map) map[kv.Key] = kv.Value; }

        public void PutInt(string key, int value) => map[key] = value;
        public void PutBoolean(string key, bool value) => map[key] = value;
        public void PutString(string key, string value) => map[key] = value;

        public int GetInt(string key) => GetInt(key, 0);
        public int GetInt(string key, int defaultValue) => map.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public bool GetBoolean(string key) => map.TryGetValue(key, out var v) && v is bool b && b;
        public string GetString(string key) => map.TryGetValue(key, out var v) ? v as string : null;
        public bool ContainsKey(string key) => map.ContainsKey(key);

        public override string ToString() =>
            "Bundle[{" + string.Join(", ", map.Select(kv => kv.Key + "=" + (kv.Value is Array a ? "[" + string.Join(", ", a.Cast<object>()) + "]" : kv.Value))) + "}]";
    }

    public enum BuildVersionCodes { Kitkat = 19, Lollipop = 21, M = 23, O = 26, Tiramisu = 33 }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
            public static string Release => "13";
        }
    }

    public class Looper : Java.Lang.Object
    {
        Looper() { }
        public static Looper MainLooper { get; } = new Looper();
    }

    public class Handler : Java.Lang.Object
    {
        public Handler(Looper looper) { }
        public bool Post(Action action) { MainLoop.Post(action); return true; }
        public bool PostDelayed(Action action, long delayMillis) { MainLoop.PostDelayed(action, TimeSpan.FromMilliseconds(delayMillis)); return true; }
    }

    /// <summary>The locales of the .NET culture: the UI culture, then the formatting culture if it differs (en_US for the invariant culture).</summary>
    public class LocaleList : Java.Lang.Object
    {
        readonly List<Java.Util.Locale> locales;
        LocaleList(IEnumerable<CultureInfo> cultures) =>
            locales = cultures.Select(c => c.Name).Where(n => n != "").DefaultIfEmpty("en-US").Distinct().Select(n => new Java.Util.Locale(n)).ToList();

        public static LocaleList Default => new LocaleList(new[] { CultureInfo.CurrentUICulture, CultureInfo.CurrentCulture });

        /// <summary>Null past the end, as on Android.</summary>
        public Java.Util.Locale Get(int index) => index >= 0 && index < locales.Count ? locales[index] : null;
    }

    public class CancellationSignal : Java.Lang.Object
    {
        internal event Action Cancelled;
        public bool IsCanceled { get; private set; }
        public void Cancel()
        {
            if (IsCanceled) return;
            IsCanceled = true;
            Cancelled?.Invoke();
        }
    }

    [Flags] public enum WakeLockFlags { Full = 0x1a, AcquireCausesWakeup = 0x10000000, OnAfterRelease = 0x20000000 }

    /// <summary>A wake lock that wakes the screen counts in Phone.ScreenWakeups.</summary>
    public class PowerManager : Java.Lang.Object
    {
        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag) => new WakeLock(levelAndFlags);

        public class WakeLock : Java.Lang.Object
        {
            readonly WakeLockFlags flags;
            internal WakeLock(WakeLockFlags flags) { this.flags = flags; }
            public void Acquire() { if ((flags & WakeLockFlags.AcquireCausesWakeup) != 0) Phone.ScreenWakeups++; }
            public void Release() { }
        }
    }

    public class VibrationEffect : Java.Lang.Object
    {
        public const int DefaultAmplitude = -1;
        internal long Milliseconds;
        public static VibrationEffect CreateOneShot(long milliseconds, int amplitude) => new VibrationEffect { Milliseconds = milliseconds };
    }

    /// <summary>Each vibration goes to Phone.Vibrations.</summary>
    public class Vibrator : Java.Lang.Object
    {
        public void Vibrate(VibrationEffect effect) => Phone.Vibrations.Add(effect.Milliseconds);
        public void Vibrate(long milliseconds) => Phone.Vibrations.Add(milliseconds);
    }

    public class VibratorManager : Java.Lang.Object
    {
        public Vibrator DefaultVibrator => new Vibrator();
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    /// <summary>Called by the app's generated Resource.Designer.cs; the ids are final here.</summary>
    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}

namespace Android.Util
{
    /// <summary>Keeps its lines in logcat's "threadtime" layout; Runtime.Exec("logcat -d") returns them.</summary>
    public static class Log
    {
        static readonly List<string> lines = new List<string>();

        public static int Debug(string tag, string msg) { Add('D', tag, msg); return 0; }

        internal static void Add(char level, string tag, string msg)
        {
            var line = $"{DateTime.Now:MM-dd HH:mm:ss.fff} {Environment.ProcessId,5} {Environment.CurrentManagedThreadId,5} {level} {tag}: {msg}";
            lock (lines) lines.Add(line);
        }

        internal static string Dump() { lock (lines) return string.Concat(lines.Select(l => l + "\n")); }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string text;
        Uri(string text) { this.text = text; }
        public static Uri Parse(string uriString) => new Uri(uriString);
        public override string ToString() => text;
    }
}

namespace Android.Text.Format
{
    /// <summary>The short date and time patterns of the .NET culture.</summary>
    public static class DateFormat
    {
        public static Java.Text.DateFormat GetDateFormat(Android.Content.Context context) => new Java.Text.DateFormat(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
        public static Java.Text.DateFormat GetTimeFormat(Android.Content.Context context) => new Java.Text.DateFormat(CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern);
    }
}

namespace Android.Media
{
    // The app imports this namespace but calls nothing in it.
    static class NamespaceMarker { }
}

namespace Android
{
    public static class Resource
    {
        public static class Id { public const int Content = 16908290; }
        public static class Attribute
        {
            public const int StatePressed = 16842919;
            public const int StateEnabled = 16842910;
        }
    }

    public static class Manifest
    {
        public static class Permission { public const string Camera = "android.permission.CAMERA"; }
    }
}
