// The host's part (a stand-in that plays the phone), not the app: it starts the app as Android
// would (MainApplication, then MainActivity with its intent) through stubs/Android's Phone, runs
// the one main thread, prints the screen each time the app has settled, and turns typed commands
// into what a person, the camera, the fingerprint sensor, Firebase or another app would do.
// Everything the app does happens in the app's own code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Stub;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using XToken.Droid;
using XTokenUI.Shared.GestureRecognizers;
using ZXing.Net.Mobile.Forms;
using Application = Xamarin.Forms.Application;

namespace AndroidHost
{
    /// <summary>
    /// Drives the app from typed lines in a fixed cycle: print the screen, let the input thread
    /// read one line, run the main loop until that line arrives, execute it, then settle. Settling
    /// treats the app as busy while new posts arrive, thread-pool work is queued, or more pool
    /// workers run than the lowest count seen, which is first measured before the app starts.
    /// Command mistakes raise Oops and show as an error line. Any other exception from a command or
    /// from the loop is kept and printed with the next screen.
    /// </summary>
    public static class Host
    {
        public const string Help =
            "commands (N is an element's [N] on the screen):\n" +
            "  tap N              tap a button, image button, entry, switch or tappable element\n" +
            "  type N TEXT        put TEXT into entry N (empty TEXT clears it)\n" +
            "  enter N            the keyboard's Done key on entry N\n" +
            "  toggle N           flip switch N\n" +
            "  press N / release N  finger down / up on element N (hold: press N, wait 1, release N)\n" +
            "  back               the back key\n" +
            "  answer N           tap button (N) of the top dialog\n" +
            "  snackbar           tap the snackbar's action\n" +
            "  open URL           another app opens URL (a VIEW intent to the app)\n" +
            "  push JSON          a Firebase data message, e.g. push {\"key\":\"..\",\"keyHandle\":\"..\"}\n" +
            "  notification N [A] tap posted notification N, or its action (A)\n" +
            "  scan TEXT          the camera reads a code holding TEXT\n" +
            "  finger ok|fail     touch the fingerprint sensor with an enrolled / another finger\n" +
            "  allow / deny       answer the permission prompt\n" +
            "  sleep / resume     the app goes to the background / comes back\n" +
            "  wait SECONDS       let time pass\n" +
            "  screen, help, quit";

        public static int Run(string[] args, TextReader input, TextWriter output) => new Session(input, output).Run(args);

        sealed class Oops : Exception { public Oops(string message) : base(message) { } }

        sealed class Session
        {
            const int SettleMs = 300, CapMs = 10000;
            readonly TextReader input;
            readonly TextWriter output;
            readonly List<Exception> crashes = new List<Exception>();
            readonly SemaphoreSlim wantLine = new SemaphoreSlim(0);
            readonly HashSet<VisualElement> failed = new HashSet<VisualElement>();
            Screen.Shown shown = new Screen.Shown();
            string line;
            bool hasLine;
            int poolBaseline = int.MaxValue;
            long lastSentTime;

            public Session(TextReader input, TextWriter output) { this.input = input; this.output = output; }

            static long Now => Environment.TickCount64;
            static bool Closed => Phone.CurrentActivity == null;

            public int Run(string[] args)
            {
                try { return Start(args); }
                finally { wantLine.Release(); }   // the input thread reads on and ends at the end of input
            }

            int Start(string[] args)
            {
                string data = null, link = null;
                bool bad = false;
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
                    else if (!args[i].StartsWith("-") && link == null) link = args[i];
                    else bad = true;
                }
                if (data == null || bad)
                {
                    output.WriteLine("usage: AndroidHost --data DIR [LINK]");
                    return 2;
                }

                // As Android gives each app its folder: the app's data folder is HOME (Personal) before any app code runs.
                data = Path.GetFullPath(data);
                Directory.CreateDirectory(data);
                Environment.SetEnvironmentVariable("HOME", data);
                Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", data);
                var personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (Path.TrimEndingDirectorySeparator(personal) != Path.TrimEndingDirectorySeparator(data))
                {
                    output.WriteLine($"error: the app's data folder (Personal) is {personal}, not {data}");
                    return 2;
                }
                Phone.ResourceRoot = Path.GetDirectoryName(typeof(MainActivity).Assembly.Location);

                MainLoop.Enter();
                for (int i = 0; i < 5; i++) { poolBaseline = Math.Min(poolBaseline, PoolWorkers()); Thread.Sleep(10); }

                // Android creates the application, then the launcher activity with its intent.
                Guard(() => Phone.StartApplication(typeof(MainApplication)));
                Guard(() => Phone.StartActivity(link == null
                    ? new Intent(Android.App.Application.Context, typeof(MainActivity)).SetAction("android.intent.action.MAIN")
                    : ViewIntent(link)));
                // Renderers are made as elements join the app's tree, as the platform does when it lays them out.
                if (Application.Current != null)
                    Application.Current.DescendantAdded += (s, e) => { if (e.Element is VisualElement v) MakeRenderer(v); };
                MakeRenderers();

                new Thread(ReadLines) { IsBackground = true, Name = "host input" }.Start();
                Settle();
                string error = null;
                while (true)
                {
                    if (Closed) return Bye();
                    Print(error);
                    error = null;
                    wantLine.Release();
                    var command = NextLine();
                    if (Closed) { Settle(); return Bye(); }
                    if (command == null || command.Trim() == "quit") return 0;
                    try { Execute(command.Trim()); }
                    catch (Oops e) { error = "error: " + e.Message; }
                    catch (Exception e) { Crash(e); }
                    // An empty item lets the platform follow the page changes the command made.
                    MainLoop.Post(delegate { });
                    Settle();
                }
            }

            int Bye()
            {
                output.Write(Screen.Phone(TakeCrashes(), null));
                output.WriteLine("The app closed.");
                output.Flush();
                return 0;
            }

            void Print(string error)
            {
                MakeRenderers();
                var text = Screen.Render(TakeCrashes(), error, out shown);
                output.Write(text);
                output.WriteLine("> ");
                output.Flush();
            }

            List<Exception> TakeCrashes()
            {
                lock (crashes) { var list = crashes.ToList(); crashes.Clear(); return list; }
            }

            /// <summary>
            /// Unlike Android, where an uncaught exception on the main thread ends the app, a crash
            /// here is only recorded and the app keeps running. Reflection and aggregate wrappers
            /// are unwrapped first.
            /// </summary>
            void Crash(Exception e)
            {
                while ((e is System.Reflection.TargetInvocationException || e is AggregateException) && e.InnerException != null) e = e.InnerException;
                lock (crashes) crashes.Add(e);
            }

            void Guard(Action action)
            {
                try { action(); } catch (Exception e) { Crash(e); }
            }

            // ---- the main loop ----

            /// <summary>Lines are read on their own thread, one when the host asks, and posted to the main loop.</summary>
            void ReadLines()
            {
                while (true)
                {
                    wantLine.Wait();
                    string l;
                    try { l = input.ReadLine(); } catch (Exception) { l = null; }
                    MainLoop.Post(() => { line = l; hasLine = true; });
                    if (l == null) return;
                }
            }

            /// <summary>Runs the loop (timers go on) until the next line comes; null at the end of input or when the app closed.</summary>
            string NextLine()
            {
                while (!hasLine && !Closed) Step(200);
                hasLine = false;
                return line;
            }

            /// <summary>Waits up to ms for one due action and runs it.</summary>
            void Step(int ms)
            {
                try { MainLoop.RunOnce(TimeSpan.FromMilliseconds(ms)); }
                catch (Exception e) { Crash(e); }
            }

            void RunDue()
            {
                while (MainLoop.NextDueIn == TimeSpan.Zero) Step(0);
            }

            static int PoolWorkers()
            {
                ThreadPool.GetMaxThreads(out int max, out _);
                ThreadPool.GetAvailableThreads(out int free, out _);
                return max - free;
            }

            /// <summary>
            /// Runs the loop until the app has settled: nothing due now, nothing posted to run at once
            /// and no thread-pool work of the app queued or running for SettleMs (timers due later do
            /// not count), or CapMs at most.
            /// </summary>
            void Settle()
            {
                long start = Now, quietSince = Now, posts = -1;
                while (true)
                {
                    RunDue();
                    int workers = PoolWorkers();
                    poolBaseline = Math.Min(poolBaseline, workers);
                    bool busy = MainLoop.ImmediatePosts != posts || ThreadPool.PendingWorkItemCount > 0 || workers > poolBaseline;
                    posts = MainLoop.ImmediatePosts;
                    if (busy) quietSince = Now;
                    else if (Now - quietSince >= SettleMs) return;
                    if (Now - start >= CapMs) return;
                    Step(20);
                }
            }

            void Pump(double seconds)
            {
                long end = Now + (long)(seconds * 1000);
                while (Now < end && !Closed) Step((int)Math.Max(1, Math.Min(200, end - Now)));
            }

            /// <summary>The platform makes the exported renderer of each element in the app's pages once.</summary>
            void MakeRenderers()
            {
                var app = Application.Current;
                if (app == null) return;
                var roots = new List<Element> { app };
                if (app.MainPage != null) roots.AddRange(app.MainPage.Navigation.ModalStack);
                foreach (var e in roots.SelectMany(Screen.Tree).OfType<VisualElement>()) MakeRenderer(e);
            }

            void MakeRenderer(VisualElement e)
            {
                lock (failed)
                    if (failed.Contains(e)) return;
                try { RendererFactory.CreateRenderer(e); }
                catch (Exception x) { lock (failed) failed.Add(e); Crash(x); }
            }

            // ---- commands ----

            static Intent ViewIntent(string url) =>
                new Intent(Intent.ActionView, Android.Net.Uri.Parse(url)) { ComponentClass = typeof(MainActivity) };

            (VisualElement View, bool Enabled) Target(string arg)
            {
                if (!int.TryParse(arg, out int n) || n < 1 || n > shown.Targets.Count) throw new Oops($"no element [{arg}] on the screen");
                // As on the phone, a dialog or the permission prompt takes the touches until it is answered.
                if (Phone.Dialogs.Count > 0) throw new Oops("a dialog covers the page: answer N, or back");
                if (Phone.PendingPermission != null) throw new Oops("the permission prompt covers the page: allow or deny");
                return shown.Targets[n - 1];
            }

            static bool Has<T>(VisualElement v) => v is Xamarin.Forms.View view && view.GestureRecognizers.Any(g => g.GetType() == typeof(T));

            static Android.Views.View Native(VisualElement v, string n)
            {
                var r = RendererFactory.GetRenderer(v) ?? RendererFactory.CreateRenderer(v);
                return r?.View ?? throw new Oops($"[{n}] has no native view that takes touches");
            }

            void Execute(string command)
            {
                int space = command.IndexOf(' ');
                string verb = space < 0 ? command : command.Substring(0, space);
                string rest = space < 0 ? "" : command.Substring(space + 1);
                string first = rest.Split(' ')[0];
                string text = rest.Contains(' ') ? rest.Substring(rest.IndexOf(' ') + 1) : "";
                switch (verb)
                {
                    case "": case "screen": break;
                    case "help": output.WriteLine(Help); break;
                    case "tap": Tap(first); break;
                    case "type":
                        {
                            var (v, on) = Target(first);
                            if (!(v is Entry entry)) throw new Oops($"[{first}] is no entry");
                            if (!on) throw new Oops($"[{first}] is disabled");
                            entry.Focus();
                            // The whole text is set in one step, so the entry sees a single change
                            // rather than one per key as a phone keyboard gives.
                            entry.Text = text;
                            break;
                        }
                    case "enter":
                        {
                            var (v, on) = Target(first);
                            if (!(v is Entry entry)) throw new Oops($"[{first}] is no entry");
                            ((IEntryController)entry).SendCompleted();
                            break;
                        }
                    case "toggle":
                        {
                            var (v, on) = Target(first);
                            if (!(v is Switch sw)) throw new Oops($"[{first}] is no switch");
                            if (!on) throw new Oops($"[{first}] is disabled");
                            sw.IsToggled = !sw.IsToggled;
                            break;
                        }
                    case "press":
                    case "release":
                        {
                            var (v, on) = Target(first);
                            if (!on) throw new Oops($"[{first}] is disabled");
                            Native(v, first).DispatchTouch(verb == "press" ? MotionEventActions.Down : MotionEventActions.Up);
                            break;
                        }
                    case "back": Phone.Back(); break;
                    case "snackbar": (Phone.Snackbars.LastOrDefault() ?? throw new Oops("no snackbar is shown")).PerformAction(); break;
                    case "answer":
                        {
                            var dialogs = Phone.Dialogs.ToList();
                            if (dialogs.Count == 0) throw new Oops("no dialog is open");
                            var top = dialogs[dialogs.Count - 1];
                            if (!int.TryParse(first, out int b) || b < 1 || b > top.Buttons.Count) throw new Oops($"the dialog has no button ({first})");
                            top.Tap(b - 1);
                            break;
                        }
                    case "open":
                        if (rest == "") throw new Oops("open needs a URL");
                        Phone.StartActivity(ViewIntent(rest));
                        break;
                    case "push": Push(rest); break;
                    case "notification":
                        {
                            var list = Phone.Notifications.ToList();
                            if (!int.TryParse(first, out int n) || n < 1 || n > list.Count) throw new Oops($"no notification {first}");
                            int action = -1;
                            if (text != "" && (!int.TryParse(text, out action) || --action < 0 || action >= list[n - 1].Actions.Count))
                                throw new Oops($"notification {n} has no action ({text})");
                            Phone.TapNotification(list[n - 1].Id, action);
                            break;
                        }
                    case "scan":
                        (ZXingScannerView.Current ?? throw new Oops("no camera is scanning")).RaiseScanResult(rest);
                        break;
                    case "finger":
                        if (first != "ok" && first != "fail") throw new Oops("finger ok or finger fail");
                        if (!Phone.TouchFingerprint(first == "ok")) throw new Oops("nothing listens for a finger");
                        break;
                    case "allow":
                    case "deny":
                        if (!Phone.AnswerPermission(verb == "allow")) throw new Oops("no permission prompt is open");
                        break;
                    case "sleep": Phone.Sleep(); break;
                    case "resume": Phone.Resume(); break;
                    case "wait":
                        if (!double.TryParse(first, NumberStyles.Float, CultureInfo.InvariantCulture, out double s) || s < 0) throw new Oops("wait SECONDS");
                        Pump(s);
                        break;
                    default: throw new Oops($"unknown command '{verb}' (help lists them)");
                }
            }

            void Tap(string n)
            {
                var (v, on) = Target(n);
                if (!on) throw new Oops($"[{n}] is disabled");
                switch (v)
                {
                    case Button b:
                        // A tap clicks the native view, or raises Clicked directly when there is
                        // no native view or no click listener answers. No touch events or hit
                        // testing are involved as on a phone; only press and release send touches.
                        if (RendererFactory.GetRenderer(b)?.View?.PerformClick() != true) ((IButtonController)b).SendClicked();
                        return;
                    case ImageButton ib: ib.SendClicked(); return;
                    case Entry e: e.Focus(); return;
                    case Switch sw: sw.IsToggled = !sw.IsToggled; return;
                }
                if (Has<PressedGestureRecognizer>(v) || Has<ReleasedGestureRecognizer>(v))
                {
                    var native = Native(v, n);
                    native.DispatchTouch(MotionEventActions.Down);
                    native.DispatchTouch(MotionEventActions.Up);
                    return;
                }
                foreach (var t in ((Xamarin.Forms.View)v).GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                    t.SendTapped((Xamarin.Forms.View)v);
            }

            /// <summary>Firebase hands the app a data message: each JSON value becomes a string of the data; each message has its own sent time.</summary>
            void Push(string json)
            {
                var data = new Dictionary<string, string>();
                try
                {
                    using (var doc = JsonDocument.Parse(json))
                    {
                        if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new Oops("push takes a JSON object");
                        foreach (var p in doc.RootElement.EnumerateObject())
                            data[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText();
                    }
                }
                catch (JsonException e) { throw new Oops("push takes a JSON object: " + e.Message); }
                lastSentTime = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), lastSentTime + 1);
                Phone.DeliverPush(data, lastSentTime).ContinueWith(t => Crash(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            }
        }
    }
}
