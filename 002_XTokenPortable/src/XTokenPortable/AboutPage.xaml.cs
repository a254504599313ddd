/*
 * Shows the about page and opens linked pages on top of it. Taps on the text feed a counter that
 * opens a debug page, and every page is opened through one helper that runs on the main thread,
 * pops back to this page and pushes the new page.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using TokenLib.Standard;
using System.Linq;
using System;

namespace XTokenPortable
{
    /// <summary>
    /// A page that shows the copyright text with links to the EULA and the third party notices.
    /// </summary>
    public partial class AboutPage : ContentPage
    {
        private int debugTouchCount;
        public AboutPage(AboutPageViewModel vm)
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
            this.BindingContext = vm;
            // A value above zero adds a double-tap recognizer that counts that many taps at once;
            // otherwise only single taps count.
            int debugAlternateClickCount = PlatformTools.Get().UncountedSingleClicksInDoubleClick();
            TextWrapper.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => HandleDebugTouch(1)), NumberOfTapsRequired = 1 });
            if (debugAlternateClickCount> 0)
                TextWrapper.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => HandleDebugTouch(debugAlternateClickCount)), NumberOfTapsRequired = 2 });
        }
        public void Back(object sender, EventArgs args)
        {
            Navigation.PopAsync(true);
        }

        private void HandleDebugTouch(int count)
        {
            // For example, five single taps give 5 and open the page, or with a count of 2, two
            // double taps and one single tap give 2+2+1 = 5.
            debugTouchCount += count;
            if (debugTouchCount >= 5)
            {
                ShowDebugPage();
                // Reset after opening, so five more taps are needed next time.
                debugTouchCount = 0;
            }
        }

        private void ShowDebugPage()
        {
            EnsureOpened(() => new DebugPage(new DebugPageViewModel()));
        }

        private void Eula_Clicked(object sender, EventArgs e)
        {
            EnsureOpened(() => new EulaPage(new EulaPageViewModel(), null, null));
        }

        private void ThirdParty_Clicked(object sender, EventArgs e)
        {
            EnsureOpened(() => new ThirdPartyPage(new ThirdPartyPageViewModel()));
        }

        private void EnsureOpened<PageType>(Func<PageType> creator)
            where PageType: Page
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                var alrilixNavPage = Application.Current.MainPage as ALRILIXNavigationPage;

                // Skips pushing when a page of the requested type is already on top, so repeated
                // clicks don't stack copies.
                if (alrilixNavPage.Navigation.NavigationStack.Count > 0 &&
                    alrilixNavPage.Navigation.NavigationStack.Last() is PageType)
                    return;

                // Pops without animation until this page is on top; if no AboutPage is on the
                // stack, the loop stops and the new page is pushed onto the stack as it is.
                while (alrilixNavPage.Navigation.NavigationStack.Count > 0 &&
                    !(alrilixNavPage.Navigation.NavigationStack.Last() is AboutPage))
                    if (alrilixNavPage.Navigation.NavigationStack.Any(p => p is AboutPage))
                    {
                        await alrilixNavPage.Navigation.PopAsync(false);
                    }
                    else
                        break;
                await alrilixNavPage.PushAsync(creator());

                // Returns this page's scroll view to the top after the push.
                Device.BeginInvokeOnMainThread(() // !!! Workaround for Xamarin.Forms bug, invokert laggar ett steg enligt: https://stackoverflow.com/questions/42110076/xamarin-forms-scrolling-bug
                    => this.MainScrollView.ScrollToAsync(0, 0, animated: false));
            });

        }
    }
}
