// Stand-in for the Java classes the app reaches through Xamarin.Android's bindings (Java.Lang,
// Java.IO, Java.Util, Java.Text): objects are disposable, threads are .NET threads,
// Runtime.Exec("logcat -d") answers with the lines Android.Util.Log kept, dates and date
// formats follow the .NET culture.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        /// <summary>
        /// Does nothing in this stub; in Xamarin.Android, Dispose releases the object's reference
        /// to its Java peer.
        /// </summary>
        public void Dispose() { }
    }

    public class Exception : System.Exception
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
    }

    public interface ICharSequence { }

    sealed class CharSequence : Object, ICharSequence
    {
        readonly string text;
        public CharSequence(string text) { this.text = text; }
        public override string ToString() => text;
    }

    public class StringBuilder : Object
    {
        readonly System.Text.StringBuilder sb = new System.Text.StringBuilder();
        public StringBuilder Append(string s) { sb.Append(s ?? "null"); return this; }
        public StringBuilder Append(Object o) { sb.Append(o?.ToString() ?? "null"); return this; }
        public override string ToString() => sb.ToString();
    }

    public class Thread : Object
    {
        readonly System.Threading.Thread thread;

        public Thread(Action runnable)
        {
            // Threads here are background threads and never keep the process alive, whereas a Java
            // thread is a non-daemon thread unless told otherwise.
            thread = new System.Threading.Thread(() =>
            {
                try { runnable(); } catch (System.Threading.ThreadInterruptedException) { }
            }) { IsBackground = true };
        }

        public void Start() => thread.Start();
        /// <summary>
        /// Join(0) returns at once here, while Java's join(0) waits for the thread forever.
        /// </summary>
        public void Join(long millis) => thread.Join(TimeSpan.FromMilliseconds(millis));
        public void Interrupt() => thread.Interrupt();
    }

    public class Runtime : Object
    {
        Runtime() { }
        public static Runtime GetRuntime() => new Runtime();

        /// <summary>Only "logcat -d" is known: it dumps the lines of Android.Util.Log.</summary>
        public Process Exec(string command)
        {
            if (command.Trim() != "logcat -d") throw new Java.IO.IOException("Cannot run program \"" + command + "\"");
            return new Process(new MemoryStream(Encoding.UTF8.GetBytes(Android.Util.Log.Dump())));
        }
    }

    public class Process : Object
    {
        internal Process(Stream output) { InputStream = output; }
        public Stream InputStream { get; }
    }
}

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException(string message) : base(message) { }
    }
}

namespace Java.Util
{
    public class Locale : Java.Lang.Object
    {
        readonly string name;
        internal Locale(string cultureName) { name = cultureName.Replace('-', '_'); }
        public override string ToString() => name;
    }

    public class Date : Java.Lang.Object
    {
        public Date(long milliseconds) { Value = DateTimeOffset.FromUnixTimeMilliseconds(milliseconds); }
        internal DateTimeOffset Value { get; }
    }
}

namespace Java.Text
{
    public class DateFormat : Java.Lang.Object
    {
        readonly string pattern;
        internal DateFormat(string pattern) { this.pattern = pattern; }
        public string Format(Java.Util.Date date) => date.Value.ToLocalTime().ToString(pattern, CultureInfo.CurrentCulture);
    }
}
