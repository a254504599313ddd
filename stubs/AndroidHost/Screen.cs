// The host's part (a stand-in that plays the phone), not the app: what a person sees, as text.
// The top page (modal first) with its title and its visible elements in tree order, each one a
// person can act on numbered [N]; then what the phone shows around the app (dialogs, toasts,
// snackbars, notifications, the clipboard, opened links and shares, vibrations, a permission
// prompt). Toasts, opened intents and vibrations are printed once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Android.Content;
using Android.Stub;
using Xamarin.Forms;
using XTokenUI.Shared;
using XTokenUI.Shared.GestureRecognizers;
using ZXing.Net.Mobile.Forms;

namespace AndroidHost
{
    static class Screen
    {
        /// <summary>The elements numbered on the last printed screen ([1] is Targets[0]) and whether each was enabled.</summary>
        public sealed class Shown
        {
            public readonly List<(VisualElement View, bool Enabled)> Targets = new List<(VisualElement, bool)>();
        }

        public static IEnumerable<Element> Tree(Element root) =>
            new[] { root }.Concat(((IElementController)root).LogicalChildren.ToList().SelectMany(Tree));

        /// <summary>The page a person sees: the top modal, else the main page, down through current pages.</summary>
        public static Page TopPage()
        {
            var main = Xamarin.Forms.Application.Current?.MainPage;
            if (main == null) return null;
            var modal = main.Navigation.ModalStack;
            var page = modal.Count > 0 ? modal[modal.Count - 1] : main;
            while (page is IPageContainer<Page> c && c.CurrentPage != null) page = c.CurrentPage;
            return page;
        }

        public static string Render(List<Exception> crashes, string error, out Shown shown)
        {
            var sb = new StringBuilder(Phone(crashes, error, false));
            shown = new Shown();
            var page = TopPage();
            if (page == null) sb.AppendLine("page: (none)");
            else
            {
                sb.AppendLine("page: " + page.GetType().Name + (string.IsNullOrEmpty(page.Title) ? "" : " \"" + page.Title + "\""));
                var lines = new List<string>();
                Walk(page, true, "  ", lines, shown.Targets);
                foreach (var l in lines) sb.AppendLine(l);
            }
            sb.Append(Phone(new List<Exception>(), null, true));
            return sb.ToString();
        }

        /// <summary>Crashes and the error first; with around, what the phone shows around the app.</summary>
        public static string Phone(List<Exception> crashes, string error, bool around = true)
        {
            var sb = new StringBuilder();
            foreach (var e in crashes)
            {
                var trace = e.ToString().Replace("\r", "").Split('\n');
                sb.AppendLine("!! the app threw " + trace[0]);
                foreach (var l in trace.Skip(1).Take(12)) sb.AppendLine("   " + l.Trim());
            }
            if (error != null) sb.AppendLine(error);
            if (!around) return sb.ToString();

            if (Android.Stub.Phone.CurrentActivity != null && !Android.Stub.Phone.InForeground && Android.Stub.Phone.PendingPermission == null) sb.AppendLine("(the app is in the background)");
            foreach (var d in Android.Stub.Phone.Dialogs)
            {
                sb.AppendLine("dialog" + (string.IsNullOrEmpty(d.Title) ? "" : " \"" + d.Title + "\"") + (string.IsNullOrEmpty(d.Text) ? "" : ": " + d.Text.Replace("\r", "").Replace("\n", "\n  ")));
                if (d.Input != null) sb.AppendLine("  input \"" + d.Input + "\"");
                sb.AppendLine("  " + string.Join("  ", d.Buttons.Select((b, i) => $"({i + 1}) {b}")) + "   <- answer N");
            }
            foreach (var t in Once(Android.Stub.Phone.Toasts)) sb.AppendLine("toast: " + t);
            foreach (var s in Android.Stub.Phone.Snackbars) sb.AppendLine("snackbar: " + s.Text + (s.ActionText == null ? "" : "   [" + s.ActionText + "] <- snackbar"));
            int n = 0;
            foreach (var x in Android.Stub.Phone.Notifications)
            {
                sb.AppendLine($"notification {++n}: {x.Title}" + (string.IsNullOrEmpty(x.Text) ? "" : ": " + x.Text));
                foreach (var l in x.Lines) sb.AppendLine("  " + l);
                if (x.Actions.Count > 0) sb.AppendLine("  " + string.Join("  ", x.Actions.Select((a, i) => $"({i + 1}) {a.Title}")));
            }
            if (Android.Stub.Phone.Clipboard != null) sb.AppendLine("clipboard: \"" + Android.Stub.Phone.Clipboard + "\"");
            foreach (var i in Once(Android.Stub.Phone.Opened)) sb.AppendLine("opened: " + Describe(i));
            foreach (var v in Once(Android.Stub.Phone.Vibrations)) sb.AppendLine($"vibration: {v} ms");
            var p = Android.Stub.Phone.PendingPermission;
            if (p != null) sb.AppendLine("permission prompt: " + string.Join(", ", p.Permissions) + "   <- allow / deny");
            return sb.ToString();
        }

        static List<T> Once<T>(ShownList<T> list)
        {
            var items = list.ToList();
            list.Clear();
            return items;
        }

        static string Describe(Intent i) =>
            i.Action == Intent.ActionView ? "browser " + i.Data
            : i.Action == Intent.ActionSend ? "share " + i.Extras?.GetString(Intent.ExtraText)
            : i.ToString();

        static bool Acts(VisualElement v) =>
            v is Button || v is ImageButton || v is Entry || v is Switch || v is OtpLabel
            || (v is View view && view.GestureRecognizers.Any(g => g is TapGestureRecognizer || g is PressedGestureRecognizer || g is ReleasedGestureRecognizer));

        static bool IsContainer(Element e) => e is Page || (e is Layout && !(e is CustomProgressBar));

        /// <summary>One line per visible element; an actionable container shows its content after its number.</summary>
        static void Walk(Element e, bool enabled, string indent, List<string> lines, List<(VisualElement, bool)> targets)
        {
            var v = e as VisualElement;
            if (v != null)
            {
                if (!v.IsVisible || v.Opacity <= 0) return;
                enabled &= v.IsEnabled;
            }
            bool acts = v != null && !(e is Page) && Acts(v);
            string mark = acts && !enabled ? " (disabled)" : "";
            if (!IsContainer(e))
            {
                var text = Describe(e);
                if (text == null && !acts) return;
                string head = "";
                if (acts) { targets.Add((v, enabled)); head = "[" + targets.Count + "] "; }
                lines.Add(indent + head + (text ?? "(tap)").Replace("\r", "").Replace("\n", "\n" + indent + "  ") + mark);
                return;
            }
            var children = ((IElementController)e).LogicalChildren.ToList();
            if (!acts)
            {
                foreach (var c in children) Walk(c, enabled, indent, lines, targets);
                return;
            }
            targets.Add((v, enabled));
            int n = targets.Count;
            var inner = new List<string>();
            foreach (var c in children) Walk(c, enabled, indent + "    ", inner, targets);
            if (inner.Count == 0)
            {
                if (!enabled) targets.RemoveAt(n - 1);   // a disabled touch area that shows nothing
                else lines.Add(indent + $"[{n}] (tap)");
            }
            else if (inner.Count == 1 && !inner[0].TrimStart().StartsWith("[")) lines.Add(indent + $"[{n}] " + inner[0].TrimStart() + mark);
            else
            {
                lines.Add(indent + $"[{n}] (tap){mark}:");
                lines.AddRange(inner);
            }
        }

        static string Describe(Element e)
        {
            switch (e)
            {
                case CustomProgressBar p:
                    int full = (int)Math.Round(p.Progress * 10);
                    return "[" + new string('=', full) + new string('-', 10 - full) + "] " + Math.Round(p.Progress * 100) + "%";
                case Button b: return "(" + b.Text + ")";
                case ImageButton ib: return "<" + Source(ib.Source) + ">";
                case Image i: return i.Source == null ? null : "<" + Source(i.Source) + ">";
                case Entry en:
                    var t = en.Text ?? "";
                    return "entry \"" + (en.IsPassword ? new string('*', t.Length) : t) + "\"" + (string.IsNullOrEmpty(en.Placeholder) ? "" : " (" + en.Placeholder + ")");
                case Switch sw: return "switch " + (sw.IsToggled ? "on" : "off");
                case Label l:
                    var lt = l.FormattedText?.ToString() ?? l.Text;
                    return string.IsNullOrEmpty(lt) ? null : lt;
                case WebView w:
                    return "web: " + (w.Source is HtmlWebViewSource h ? Shorten(Untag(h.Html)) : (w.Source as UrlWebViewSource)?.Url);
                case ActivityIndicator a: return a.IsRunning ? "(working...)" : null;
                case ZXingScannerView z: return z.IsScanning ? "(camera: scanning)" : "(camera)";
            }
            return null;
        }

        static string Source(ImageSource s) =>
            s is FileImageSource f ? Path.GetFileName(f.File) : s is UriImageSource u ? u.Uri?.ToString() : s?.ToString();

        static string Untag(string html)
        {
            if (html == null) return "";
            html = Regex.Replace(html, @"<(script|style|head)\b.*?</\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " ")), @"\s+", " ").Trim();
        }

        static string Shorten(string s) => s.Length <= 160 ? s : s.Substring(0, 160) + "...";
    }
}
