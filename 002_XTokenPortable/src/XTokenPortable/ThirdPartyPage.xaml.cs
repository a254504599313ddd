/*
 * Shows third-party notices in a web view, built from a bundled HTML file. Marker comments in that
 * file are replaced with a platform-specific anchor-jump script and, when available, the
 * platform's license text. Back navigation from the button and from the hardware key goes through
 * one path that pops the page at most once. On Windows, back stays blocked for three seconds after
 * construction. A press during that wait is remembered and handled on the main thread when the
 * delay ends.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using com.alrilix.port;
using TokenLib;
using Xamarin.Forms;
using TokenLib.Standard;
using Xamarin.Forms.Xaml;

namespace XTokenPortable
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ThirdPartyPage : ContentPage
    {
        /// <summary>
        /// Flags for the delayed back: a press is remembered, back becomes allowed once the wait
        /// ends, and the pop happens only once.
        /// </summary>
        private bool backPressed;
        private bool backAllowed;
        private bool backHandled;

        public ThirdPartyPage(ThirdPartyPageViewModel vm)
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
            BindingContext = vm;

            string html = com.alrilix.port.Platform.getPort().readFile("third_party.html");
            // Replaces a JavaScript comment marker in the file with the body of the jump function.
            html = html.Replace("/*!!--jump_function--!*/", GetJumpFunctionImpl());

            var licensesHeading = PlatformTools.Get().GetPlatformLicensesName();
            if (licensesHeading != null)
            {
                var licensesContents = PlatformTools.Get().GetPlatformLicensesText();
                if (!string.IsNullOrEmpty(licensesContents))
                {
                    html = html.Replace("<!--from_libraries_heading-->", WebUtility.HtmlEncode("License info from libraries"));
                    html = html.Replace("<!--from_libraries_name_0-->", WebUtility.HtmlEncode(licensesHeading));
                    // The library text is HTML-encoded inside a pre block, so its characters show
                    // literally and keep their line breaks.
                    html = html.Replace("<!--placeholder_from_libraries_text_0-->", $"<div style=\"overflow-x: auto; background-color: #eee; \"><pre>{WebUtility.HtmlEncode(licensesContents)}</pre></div>");
                }
            }

            MainWebView.Source = new HtmlWebViewSource
            {
                Html = html
            };

            PrepareBackTimeout();
        }

        private static string GetJumpFunctionImpl()
        {
            string platform = DependencyService.Get<IPlatformTools>().GetPlatform();
            if (platform == "ios")
            {
                // iOS scrolls straight to the element; other platforms set the hash and then
                // restore the previous URL in the history.
                return "var element = document.getElementById(anchor); element.scrollIntoView(); return false;";
            }
            else
            {
                return "var url = location.href; location.href = '#' + anchor; history.replaceState(null, null, url); return false;";
            }
        }

        private void PrepareBackTimeout()
        {
            if (PlatformTools.Get().GetPlatform() == "windows")
            {
                Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(3));
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        backAllowed = true;
                        if (backPressed)
                        {
                            HandleBackOnce();
                        }
                    });
                });
            }
            else
            {
                backAllowed = true;
            }
        }

        public void Back(object sender, EventArgs args)
        {
            BackWithWait();
        }

        protected override bool OnBackButtonPressed()
        {
            BackWithWait();
            // Returning true stops the system from popping the page itself, so the delay logic
            // decides when to pop.
            return true;
        }

        private void BackWithWait()
        {
            backPressed = true;
            if (backAllowed)
            {
                HandleBackOnce();
            }
        }

        private void HandleBackOnce()
        {
            if (!backHandled)
            {
                Navigation.PopAsync(true);
                backHandled = true;
            }
        }
    }
}
