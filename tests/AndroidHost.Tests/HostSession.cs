// Test harness: runs the host (stubs/AndroidHost, Host.Run) in this process, each session in a
// fresh collectible AssemblyLoadContext so the app's process-wide statics (XPortInitialization,
// storage and controller singletons, the Phone, Xamarin.Forms) start anew. Lines go in, each
// screen up to the host's "> " prompt comes back.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AndroidHost.Tests
{
    public sealed class HostSession : IDisposable
    {
        static readonly string Dir = AppContext.BaseDirectory;
        static readonly string FrameworkDir = Path.GetDirectoryName(typeof(object).Assembly.Location);
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

        readonly Context context = new Context();
        readonly Lines input = new Lines();
        readonly Screens output = new Screens();
        readonly Thread thread;
        readonly string home = Environment.GetEnvironmentVariable("HOME"), documents = Environment.GetEnvironmentVariable("XDG_DOCUMENTS_DIR");
        readonly bool ownDir;
        Exception failure;

        /// <summary>The app's data folder: a fresh temporary one (deleted at the end) unless --data was given.</summary>
        public string DataDir { get; }
        /// <summary>The last screen printed: the first one after start, then the one of each Do.</summary>
        public string Screen { get; private set; }
        /// <summary>True when the host has ended (the app closed, or quit).</summary>
        public bool Ended => !thread.IsAlive;

        public HostSession(params string[] args)
        {
            int i = Array.IndexOf(args, "--data");
            if (i >= 0 && i + 1 < args.Length) DataDir = Path.GetFullPath(args[i + 1]);
            else
            {
                DataDir = Path.Combine(Path.GetTempPath(), "xtoken-test-" + Guid.NewGuid().ToString("N"));
                ownDir = true;
                args = new[] { "--data", DataDir }.Concat(args).ToArray();
            }
            var run = context.LoadFromAssemblyPath(Path.Combine(Dir, "AndroidHost.dll")).GetType("AndroidHost.Host").GetMethod("Run");
            thread = new Thread(() =>
            {
                using (context.EnterContextualReflection())
                {
                    try { run.Invoke(null, new object[] { args, input, output }); }
                    catch (TargetInvocationException e) { failure = e.InnerException; }
                    finally { output.End(); }
                }
            }) { IsBackground = true, Name = "host main thread" };
            thread.Start();
            try { Screen = Next("start"); }
            catch (Exception) { Dispose(); throw; }
        }

        /// <summary>Types one command line and returns the screen printed after it (or the host's last words when it ended).</summary>
        public string Do(string command)
        {
            input.Add(command);
            return Screen = Next(command);
        }

        /// <summary>The number N of the first [N] element on the last screen whose line shows text.</summary>
        public int Number(string text)
        {
            var line = Screen.Split('\n').FirstOrDefault(l => l.Contains(text) && Regex.IsMatch(l, @"\[\d+\]"));
            if (line == null) throw new InvalidOperationException($"No [N] element shows \"{text}\" on this screen:\n{Screen}");
            return int.Parse(Regex.Match(line, @"\[(\d+)\]").Groups[1].Value);
        }

        string Next(string command)
        {
            if (output.Taken.TryTake(out var screen, Timeout)) return screen;
            if (failure != null) throw new Exception($"The host failed after '{command}'.", failure);
            if (output.Taken.IsCompleted) throw new InvalidOperationException($"The host has ended; '{command}' got no screen.");
            throw new TimeoutException($"No screen within {Timeout.TotalSeconds} s after '{command}'. Printed so far:\n{output.Pending}");
        }

        public void Dispose()
        {
            if (thread.IsAlive)
            {
                input.Add("quit");
                thread.Join(Timeout);
            }
            input.CompleteAdding();
            context.Unload();
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", documents);
            if (ownDir) try { Directory.Delete(DataDir, true); } catch (Exception) { }
        }

        /// <summary>Loads each assembly found in the test's output folder anew; framework assemblies come from the default context.</summary>
        sealed class Context : AssemblyLoadContext
        {
            public Context() : base("AndroidHost session", isCollectible: true) { }

            protected override Assembly Load(AssemblyName name)
            {
                var path = Path.Combine(Dir, name.Name + ".dll");
                return File.Exists(path) && !File.Exists(Path.Combine(FrameworkDir, name.Name + ".dll")) ? LoadFromAssemblyPath(path) : null;
            }
        }

        /// <summary>The host's standard input: ReadLine blocks until the test sends a line; null once the session ends.</summary>
        sealed class Lines : TextReader
        {
            readonly BlockingCollection<string> lines = new BlockingCollection<string>();
            public void Add(string line) { if (!lines.IsAddingCompleted) lines.Add(line); }
            public void CompleteAdding() => lines.CompleteAdding();
            public override string ReadLine() => lines.TryTake(out var line, System.Threading.Timeout.Infinite) ? line : null;
        }

        /// <summary>The host's standard output: each text up to a "> " prompt line is one screen; at the end, what is left.</summary>
        sealed class Screens : TextWriter
        {
            readonly StringBuilder text = new StringBuilder();
            public readonly BlockingCollection<string> Taken = new BlockingCollection<string>();
            public override Encoding Encoding => Encoding.UTF8;
            public string Pending { get { lock (text) return text.ToString(); } }

            public override void Write(char c)
            {
                if (c == '\r') return;
                lock (text)
                {
                    text.Append(c);
                    int n = text.Length;
                    if (c == '\n' && n >= 3 && text[n - 3] == '>' && text[n - 2] == ' ' && (n == 3 || text[n - 4] == '\n'))
                    {
                        Taken.Add(text.ToString(0, n - 3));
                        text.Clear();
                    }
                }
            }

            public void End()
            {
                lock (text)
                {
                    if (text.Length > 0) Taken.Add(text.ToString());
                    text.Clear();
                    Taken.CompleteAdding();
                }
            }
        }
    }
}
