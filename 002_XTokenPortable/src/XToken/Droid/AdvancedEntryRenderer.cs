/*
 * Keeps the Android soft keyboard open for a forms Entry while it has focus, but only on a shown
 * CurrentPinPage, with the app in the foreground and no biometrics dialog showing. Gaining focus
 * sets the focused flag and queues several keyboard requests. A status bar becoming visible again
 * queues one more request. ShowKeyboard re-checks every condition when it actually runs, so
 * requests queued during an earlier focus do nothing once focus has gone.
 */
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(XTokenPortable.AdvancedEntry), typeof(XToken.Droid.AdvancedEntryRenderer))]

namespace XToken.Droid
{
    class AdvancedEntryRenderer : EntryRenderer
    {
        /// <summary>
        /// Only the focus handler sets and clears this flag; ShowKeyboard reads it, so delayed
        /// calls posted earlier become no-ops after focus is lost.
        /// </summary>
        bool focused = false;

        public AdvancedEntryRenderer(Android.Content.Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);
            if (Control != null)
            {
                Control.SystemUiVisibilityChange += (sender, evt) =>
                {
                    if (evt.Visibility == Android.Views.StatusBarVisibility.Visible)
                    {
                        ShowKeyboard();
                    }
                };
                Control.FocusChange += (sender, evt) =>
                {
                    if (evt.HasFocus)
                    {
                        focused = true;
                        // Four tries on the UI thread, at 0.1, 1, 2 and 3 seconds after gaining
                        // focus, each passing through the same guards in ShowKeyboard.
                        new Handler(Looper.MainLooper).PostDelayed(() => ShowKeyboard(), 100);
                        new Handler(Looper.MainLooper).PostDelayed(() => ShowKeyboard(), 1000);
                        new Handler(Looper.MainLooper).PostDelayed(() => ShowKeyboard(), 2000);
                        new Handler(Looper.MainLooper).PostDelayed(() => ShowKeyboard(), 3000);
                    }
                    else
                    {
                        focused = false;
                    }
                };
            }
        }

        private void ShowKeyboard()
        {
            if (Control == null) return;
            if (!focused) return;
            if (!XTokenPortable.App.IsInForeground) return;
            Page page = GetParentPage(this.Element);
            if (page == null) return;
            XTokenPortable.CurrentPinPage pinPage = page as XTokenPortable.CurrentPinPage;
            if (pinPage == null) return;
            if (!pinPage.IsShown) return;
            if (pinPage.ShowingBiometricsDialog) return; // se esta mostrando dialogo de biometria - no abrimos teclado
            var inputMethodManager = (InputMethodManager)Control.Context.GetSystemService(Android.Content.Context.InputMethodService);
            if (inputMethodManager == null) return;
            // Forced marks the keyboard as explicitly opened, so the input method keeps it up
            // until the user closes it.
            inputMethodManager.ShowSoftInput(Control, Android.Views.InputMethods.ShowFlags.Forced);
        }

        /// <summary>
        /// Walks up the Parent chain and returns the nearest ancestor that is a Page; a null
        /// element or a chain with no page gives null.
        /// </summary>
        private static Page GetParentPage(VisualElement element)
        {
            if (element != null)
            {
                Element parent = element.Parent;
                while (parent != null)
                {
                    if (parent is Page)
                    {
                        return parent as Page;
                    }

                    parent = parent.Parent;
                }
            }

            return null;
        }
    }
}
