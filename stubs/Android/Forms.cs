// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android and its
// Forms.Init): gives the real Xamarin.Forms core a platform that runs on the Phone's main loop,
// keeps alerts, action sheets and prompts in Phone.Dialogs, sends Appearing/Disappearing as the
// shown page changes, drives the Application's start, sleep and resume from the activity, and
// creates the app's exported renderers (RendererFactory) with plain native views.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Stub;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        static readonly object subscriber = new object();
        static bool registered;

        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            MainLoop.Enter();
            Device.PlatformServices = new PlatformServices();
            Device.Info = new PhoneInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            if (registered) return;
            registered = true;
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (page, a) => Phone.Dialogs.Add(new FormsAlert(a)));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName, (page, a) => Phone.Dialogs.Add(new FormsActionSheet(a)));
            MessagingCenter.Subscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName, (page, a) => Phone.Dialogs.Add(new FormsPrompt(a)));
        }

        sealed class PlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => !MainLoop.IsMainThread;
            public string RuntimePlatform => Device.Android;
            /// <summary>
            /// Always Light, whereas the Android platform reports Dark while the system's night
            /// mode is on.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public void BeginInvokeOnMainThread(Action action) => MainLoop.Post(action);
            public Ticker CreateTicker() => new LoopTicker();
            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
            public string GetHash(string input) => GetMD5Hash(input);
            public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
            public Color GetNamedColor(string name) => Color.Default;
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);
            /// <summary>
            /// Throws for every call, where the Android platform hands back the app's isolated
            /// storage.
            /// </summary>
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
            /// <summary>
            /// Every element measures 100 x 40 whatever its content and constraints, where the
            /// Android platform measures the native view.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 40));
            public void QuitApplication() => Phone.CurrentActivity?.Finish();

            /// <summary>The link opens in the phone's browser (Phone.Opened).</summary>
            public void OpenUriAction(Uri uri) =>
                Phone.StartActivity(new global::Android.Content.Intent(global::Android.Content.Intent.ActionView, global::Android.Net.Uri.Parse(uri.OriginalString)));

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                void Tick() { if (callback()) MainLoop.PostDelayed(Tick, interval); }
                MainLoop.PostDelayed(Tick, interval);
            }

            /// <summary>Android's default text sizes in sp.</summary>
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Medium: return 17;
                    case NamedSize.Large: return 22;
                    case NamedSize.Body: return 16;
                    case NamedSize.Header: return 96;
                    case NamedSize.Title: return 24;
                    case NamedSize.Subtitle: return 16;
                    case NamedSize.Caption: return 12;
                    default: return 14;
                }
            }
        }

        /// <summary>Animation frames every 16 ms on the main loop while Xamarin.Forms wants them.</summary>
        sealed class LoopTicker : Ticker
        {
            bool on;
            protected override void EnableTimer() { if (!on) { on = true; MainLoop.PostDelayed(Frame, TimeSpan.FromMilliseconds(16)); } }
            protected override void DisableTimer() => on = false;
            void Frame()
            {
                if (!on) return;
                SendSignals();
                if (on) MainLoop.PostDelayed(Frame, TimeSpan.FromMilliseconds(16));
            }
        }

        /// <summary>A phone of 1080 x 2340 pixels at 3 pixels a unit.</summary>
        sealed class PhoneInfo : DeviceInfo
        {
            public override Size PixelScreenSize => new Size(1080, 2340);
            public override Size ScaledScreenSize => new Size(360, 780);
            public override double ScalingFactor => 3;
        }

        sealed class SystemResourcesProvider : ISystemResourcesProvider
        {
            /// <summary>
            /// An empty dictionary, so keys such as the Device.Styles text styles find nothing
            /// here. The Android platform fills them with its own styles.
            /// </summary>
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        sealed class FormsAlert : IShownDialog
        {
            readonly AlertArguments a;
            public FormsAlert(AlertArguments a) { this.a = a; }
            public string Title => a.Title;
            public string Text => a.Message;
            public IReadOnlyList<string> Buttons => new[] { a.Accept, a.Cancel }.Where(b => b != null).ToList();
            public string Input { get => null; set { } }
            public void Tap(int button) { Phone.Dialogs.Remove(this); a.SetResult(button == 0 && a.Accept != null); }
            public void Cancel() { Phone.Dialogs.Remove(this); a.SetResult(false); }
        }

        sealed class FormsActionSheet : IShownDialog
        {
            readonly ActionSheetArguments a;
            public FormsActionSheet(ActionSheetArguments a) { this.a = a; }
            public string Title => a.Title;
            public string Text => null;
            public IReadOnlyList<string> Buttons =>
                new[] { a.Destruction }.Concat(a.Buttons ?? Enumerable.Empty<string>()).Concat(new[] { a.Cancel }).Where(b => b != null).ToList();
            public string Input { get => null; set { } }
            public void Tap(int button) { var text = Buttons[button]; Phone.Dialogs.Remove(this); a.SetResult(text); }
            public void Cancel() { Phone.Dialogs.Remove(this); a.SetResult(a.Cancel); }
        }

        sealed class FormsPrompt : IShownDialog
        {
            readonly PromptArguments a;
            public FormsPrompt(PromptArguments a) { this.a = a; Input = a.InitialValue; }
            public string Title => a.Title;
            public string Text => a.Message;
            public IReadOnlyList<string> Buttons => new[] { a.Accept, a.Cancel }.Where(b => b != null).ToList();
            public string Input { get; set; }
            public void Tap(int button) { Phone.Dialogs.Remove(this); a.SetResult(button == 0 ? Input : null); }
            public void Cancel() { Phone.Dialogs.Remove(this); a.SetResult(null); }
        }
    }

    /// <summary>[assembly: ExportRenderer(typeof(Element), typeof(Renderer))]: RendererFactory finds it.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { Handler = handler; Target = target; }
        public Type Handler { get; }
        public Type Target { get; }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        Application application;
        bool appStarted;

        public static int ToolbarResource { get; set; }
        public static int TabLayoutResource { get; set; }

        /// <summary>The app becomes Application.Current; it starts when the activity starts, sleeps when it stops and resumes when it starts again.</summary>
        protected void LoadApplication(Application application)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            Application.SetCurrentApplication(application);
            appStarted = false;
            MainLoop.AfterItem = Presenter.Update;
            MainLoop.Post(Presenter.Update);
        }

        internal override void OnStarted(bool restart)
        {
            if (application == null) return;
            if (!appStarted) { appStarted = true; application.SendStart(); }
            else application.SendResume();
        }

        internal override void OnStopped() => application?.SendSleep();

        /// <summary>The top page (modal first) gets the back key; when it does not take it, the activity finishes.</summary>
        public override void OnBackPressed()
        {
            var main = application?.MainPage;
            if (main != null)
            {
                var modal = main.Navigation.ModalStack;
                if ((modal.Count > 0 ? modal[modal.Count - 1] : main).SendBackButtonPressed()) return;
            }
            base.OnBackPressed();
        }
    }

    /// <summary>Sends Appearing and Disappearing as the shown page (top modal or main page, down through current pages) changes, after each main-loop action.</summary>
    static class Presenter
    {
        static List<Page> shown = new List<Page>();

        internal static void Update()
        {
            var main = Application.Current?.MainPage;
            if (main == null) return;
            var modal = main.Navigation.ModalStack;
            var chain = new List<Page>();
            for (var p = modal.Count > 0 ? modal[modal.Count - 1] : main; p != null; p = (p as IPageContainer<Page>)?.CurrentPage) chain.Add(p);
            main.IsPlatformEnabled = true;
            foreach (var m in modal) m.IsPlatformEnabled = true;
            if (chain.SequenceEqual(shown)) return;
            var old = shown;
            shown = chain;
            foreach (var p in Enumerable.Reverse(old)) if (!chain.Contains(p)) p.SendDisappearing();
            foreach (var p in chain) { p.IsPlatformEnabled = true; if (!old.Contains(p)) p.SendAppearing(); }
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement) { OldElement = oldElement; NewElement = newElement; }
        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public interface IVisualElementRenderer
    {
        VisualElement Element { get; }
        /// <summary>The native view (the renderer's Control).</summary>
        global::Android.Views.View View { get; }
        void SetElement(VisualElement element);
    }

    public abstract class ViewRenderer<TView, TNativeView> : IVisualElementRenderer
        where TView : View where TNativeView : global::Android.Views.View
    {
        readonly global::Android.Content.Context context;
        protected ViewRenderer(global::Android.Content.Context context) { this.context = context; }

        public TView Element { get; private set; }
        public TNativeView Control { get; private set; }
        VisualElement IVisualElementRenderer.Element => Element;
        global::Android.Views.View IVisualElementRenderer.View => Control;

        public void SetElement(VisualElement element)
        {
            var old = Element;
            Element = (TView)element;
            OnElementChanged(new ElementChangedEventArgs<TView>(old, Element));
            if (old != null) old.FocusChangeRequested -= OnFocusChangeRequested;
            if (Element != null) Element.FocusChangeRequested += OnFocusChangeRequested;
        }

        /// <summary>Focus()/Unfocus() on the element move the focus of the native view.</summary>
        void OnFocusChangeRequested(object sender, VisualElement.FocusRequestArgs e)
        {
            // Every request is reported as granted, whereas on Android the result comes from the
            // native view taking the focus.
            e.Result = true;
            ((IElementController)Element).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, e.Focus);
            Control?.DispatchFocusChange(e.Focus);
        }

        /// <summary>Makes the native view for the first element.</summary>
        protected virtual void OnElementChanged(ElementChangedEventArgs<TView> e)
        {
            // Only creates the control. Unlike Xamarin.Forms' renderers, no element property such
            // as Text, TextColor or IsEnabled is copied to the native view or kept in step with
            // it.
            if (Control == null && e.NewElement != null) Control = CreateNativeControl(context);
        }

        internal abstract TNativeView CreateNativeControl(global::Android.Content.Context context);
    }

    public class ButtonRenderer : ViewRenderer<Button, global::Android.Widget.Button>
    {
        public ButtonRenderer(global::Android.Content.Context context) : base(context) { }
        internal override global::Android.Widget.Button CreateNativeControl(global::Android.Content.Context c) => new global::Android.Widget.Button(c);
    }

    public class EntryRenderer : ViewRenderer<Entry, global::Android.Widget.EditText>
    {
        public EntryRenderer(global::Android.Content.Context context) : base(context) { }
        internal override global::Android.Widget.EditText CreateNativeControl(global::Android.Content.Context c) => new global::Android.Widget.EditText(c);
    }

    public class LabelRenderer : ViewRenderer<Label, global::Android.Widget.TextView>
    {
        public LabelRenderer(global::Android.Content.Context context) : base(context) { }
        internal override global::Android.Widget.TextView CreateNativeControl(global::Android.Content.Context c) => new global::Android.Widget.TextView(c);
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color self)
        {
            int C(double v) => (int)Math.Round(Math.Clamp(v, 0, 1) * 255);
            return new global::Android.Graphics.Color(C(self.R), C(self.G), C(self.B), C(self.A));
        }
    }

    /// <summary>For the host: makes, once per element, the renderer that the app exports for the element's type (or a base type).</summary>
    public static class RendererFactory
    {
        static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> made = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();
        static readonly Dictionary<Assembly, ExportRendererAttribute[]> exports = new Dictionary<Assembly, ExportRendererAttribute[]>();

        /// <summary>The renderer type exported for this element type, or null.</summary>
        public static Type FindRendererType(Type elementType)
        {
            var all = AppDomain.CurrentDomain.GetAssemblies().SelectMany(Exports).ToList();
            for (var t = elementType; t != null; t = t.BaseType)
            {
                var hit = all.LastOrDefault(x => x.Handler == t);
                if (hit != null) return hit.Target;
            }
            return null;
        }

        static ExportRendererAttribute[] Exports(Assembly a)
        {
            lock (exports)
            {
                if (!exports.TryGetValue(a, out var list))
                {
                    try { list = a.GetCustomAttributes<ExportRendererAttribute>().ToArray(); }
                    catch (Exception) { list = new ExportRendererAttribute[0]; }
                    exports[a] = list;
                }
                return list;
            }
        }

        /// <summary>The renderer made for the element, or null.</summary>
        public static IVisualElementRenderer GetRenderer(VisualElement element) => made.TryGetValue(element, out var r) ? r : null;

        /// <summary>Makes the exported renderer with the current activity as its context and gives it the element (OnElementChanged). Null when none is exported.</summary>
        public static IVisualElementRenderer CreateRenderer(VisualElement element)
        {
            if (made.TryGetValue(element, out var r)) return r;
            var type = FindRendererType(element.GetType());
            if (type == null) return null;
            global::Android.Content.Context context = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity ?? Phone.CurrentActivity;
            r = (IVisualElementRenderer)Activator.CreateInstance(type, context ?? global::Android.App.Application.Context);
            made.Add(element, r);
            r.SetElement(element);
            return r;
        }
    }
}
