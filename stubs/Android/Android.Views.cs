// Stand-in for the Android SDK's views and widgets (Android.Views, Android.Views.InputMethods,
// Android.Widget, Android.Graphics, Android.Graphics.Drawables): plain view objects that keep
// their id, text, image and colours, raise the events the app listens to (the host raises them
// with PerformClick, DispatchTouch, DispatchFocusChange), layouts inflated from the app's
// Resources/layout files, Toast kept in Phone.Toasts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Stub;
using Android.Widget;

namespace Android.Views
{
    public enum LayoutDirection { Ltr = 0, Rtl = 1 }
    public enum StatusBarVisibility { Visible = 0, Hidden = 1 }
    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3 }
    [Flags] public enum WindowManagerFlags { Secure = 0x2000 }

    public class MotionEvent : Java.Lang.Object
    {
        internal MotionEvent(MotionEventActions action) { Action = action; }
        public MotionEventActions Action { get; }
    }

    public class View : Java.Lang.Object
    {
        public View(Context context) { Context = context; }

        public Context Context { get; }
        /// <summary>
        /// An id that was never set reads 0 here, where Android's views start with View.NO_ID (-1).
        /// </summary>
        public int Id { get; set; }
        public LayoutDirection LayoutDirection { get; set; }
        public Resources Resources => new Resources();
        public Drawable Background { get; private set; }
        public void SetBackground(Drawable background) => Background = background;

        public virtual View FindViewById(int id) => Id == id ? this : null;

        public bool PostDelayed(Action action, long delayMillis) { MainLoop.PostDelayed(action, TimeSpan.FromMilliseconds(delayMillis)); return true; }
        public bool RemoveCallbacks(Action action) { MainLoop.Remove(action); return true; }

        public event EventHandler Click;
        public event EventHandler<TouchEventArgs> Touch;
        public event EventHandler<FocusChangeEventArgs> FocusChange;
        public event EventHandler<SystemUiVisibilityChangeEventArgs> SystemUiVisibilityChange;

        /// <summary>The person taps the view.</summary>
        public bool PerformClick() { Click?.Invoke(this, EventArgs.Empty); return Click != null; }
        /// <summary>The person's finger goes down on (or up from) the view.</summary>
        public void DispatchTouch(MotionEventActions action) => Touch?.Invoke(this, new TouchEventArgs(new MotionEvent(action)));
        /// <summary>The view gains or loses the input focus.</summary>
        public void DispatchFocusChange(bool hasFocus) => FocusChange?.Invoke(this, new FocusChangeEventArgs(hasFocus));
        /// <summary>The system bars show or hide.</summary>
        public void DispatchSystemUiVisibilityChange(StatusBarVisibility visibility) => SystemUiVisibilityChange?.Invoke(this, new SystemUiVisibilityChangeEventArgs(visibility));

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(MotionEvent e) { Event = e; }
            public MotionEvent Event { get; }
        }

        public class FocusChangeEventArgs : EventArgs
        {
            public FocusChangeEventArgs(bool hasFocus) { HasFocus = hasFocus; }
            public bool HasFocus { get; }
        }

        public class SystemUiVisibilityChangeEventArgs : EventArgs
        {
            public SystemUiVisibilityChangeEventArgs(StatusBarVisibility visibility) { Visibility = visibility; }
            public StatusBarVisibility Visibility { get; }
        }
    }

    public class ViewGroup : View
    {
        internal readonly List<View> children = new List<View>();
        public ViewGroup(Context context) : base(context) { }
        public void AddView(View child) => children.Add(child);
        public override View FindViewById(int id) => base.FindViewById(id) ?? children.Select(c => c.FindViewById(id)).FirstOrDefault(v => v != null);
    }

    public class Window : Java.Lang.Object
    {
        public Color StatusBarColor { get; private set; }
        public WindowManagerFlags Flags { get; private set; }
        public void SetStatusBarColor(Color color) => StatusBarColor = color;
        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) => Flags = (Flags & ~mask) | (flags & mask);
    }

    /// <summary>Builds views from the app's Resources/layout/NAME.xml: Button, EditText, TextView, ImageView by the element's name, groups for layouts.</summary>
    public class LayoutInflater : Java.Lang.Object
    {
        readonly Context context;
        internal LayoutInflater(Context context) { this.context = context; }

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var view = Build(AppResources.Layout(resource));
            // The inflated view is returned even when it is attached to root, whereas Android's
            // Inflate returns root in that case.
            if (attachToRoot) root?.AddView(view);
            return view;
        }

        View Build(XElement e)
        {
            var name = e.Name.LocalName.Substring(e.Name.LocalName.LastIndexOf('.') + 1);
            // Any other element becomes a ViewGroup when it has child elements or a name ending in
            // Layout, and a bare View otherwise. Android instead builds the class the element
            // names and throws an InflateException for a class it cannot find.
            View v = name.EndsWith("EditText") ? new EditText(context)
                : name.EndsWith("Button") && !name.EndsWith("ImageButton") ? new Button(context)
                : name.EndsWith("TextView") ? new TextView(context)
                : name.EndsWith("ImageView") || name.EndsWith("ImageButton") ? new ImageView(context)
                : e.HasElements || name.EndsWith("Layout") ? new ViewGroup(context)
                : new View(context);
            v.Id = AppResources.ViewId(e) ?? 0;
            if (v is TextView t) t.Text = AppResources.Text(e);
            if (v is ViewGroup g) foreach (var child in e.Elements()) g.AddView(Build(child));
            return v;
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum ShowFlags { Implicit = 1, Forced = 2 }

    /// <summary>Showing the soft keyboard sets Phone.KeyboardShown.</summary>
    public class InputMethodManager : Java.Lang.Object
    {
        /// <summary>
        /// The view and flags are ignored and the call always returns true, whereas Android returns
        /// false when the request is not accepted.
        /// </summary>
        public bool ShowSoftInput(Android.Views.View view, ShowFlags flags) { Phone.KeyboardShown = true; return true; }
    }
}

namespace Android.Widget
{
    public class TextView : Android.Views.View
    {
        public TextView(Context context) : base(context) { }
        /// <summary>
        /// Null until set, where Android's TextView starts with empty text.
        /// </summary>
        public string Text { get; set; }
        public Color TextColor { get; private set; }
        public ColorStateList TextColors { get; private set; }
        /// <summary>
        /// The two setters fill separate properties here. On Android, SetTextColor(Color) also
        /// replaces TextColors with a one-colour list.
        /// </summary>
        public void SetTextColor(Color color) => TextColor = color;
        public void SetTextColor(ColorStateList colors) => TextColors = colors;
    }

    public class Button : TextView { public Button(Context context) : base(context) { } }
    public class EditText : TextView { public EditText(Context context) : base(context) { } }

    public class ImageView : Android.Views.View
    {
        public ImageView(Context context) : base(context) { }
        public int ImageResource { get; private set; }
        /// <summary>The drawable's name in the app's Resource class.</summary>
        public string ImageName => ImageResource == 0 ? null : AppResources.Name("Drawable", ImageResource);
        public void SetImageResource(int resId) => ImageResource = resId;
    }

    public enum ToastLength { Short = 0, Long = 1 }

    /// <summary>Show puts the text in Phone.Toasts.</summary>
    public class Toast : Java.Lang.Object
    {
        readonly string text;
        Toast(string text) { this.text = text; }
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);
        public void Show() => Phone.Toasts.Add(text);
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int argb) { Argb = argb; }
        public Color(int r, int g, int b, int a) { Argb = (a << 24) | (r << 16) | (g << 8) | b; }
        public int Argb { get; }
        public byte A => (byte)(Argb >> 24);
        public byte R => (byte)(Argb >> 16);
        public byte G => (byte)(Argb >> 8);
        public byte B => (byte)Argb;
        public static implicit operator int(Color c) => c.Argb;
        public override string ToString() => "#" + ((uint)Argb).ToString("X8");

        /// <summary>#RGB, #ARGB, #RRGGBB or #AARRGGBB.</summary>
        internal static Color Parse(string s)
        {
            var h = s.TrimStart('#');
            if (h.Length <= 4) h = string.Concat(h.Select(c => new string(c, 2)));
            if (h.Length == 6) h = "FF" + h;
            return new Color((int)uint.Parse(h, NumberStyles.HexNumber));
        }
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable : Java.Lang.Object { }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color) { Color = color; }
        public Color Color { get; }
    }

    public class StateListDrawable : Drawable
    {
        public List<(int[] States, Drawable Drawable)> States { get; } = new List<(int[], Drawable)>();
        public void AddState(int[] stateSet, Drawable drawable) => States.Add((stateSet, drawable));
    }
}
