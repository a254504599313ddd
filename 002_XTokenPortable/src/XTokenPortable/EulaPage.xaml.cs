/*
 * Shows the view model's EULA HTML in a web view and sends http and https links to the system
 * browser instead. Button handlers invoke the stored accept and reject callbacks. When the view
 * model turns the accept buttons off, the page is a read-only viewer whose back action pops
 * navigation.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using com.alrilix.port;
using com.alrilix.tokenlib.config;

namespace XTokenPortable
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EulaPage : ContentPage
    {
        private Action onAccept;
        private Action onReject;
        private bool showAcceptButtons;

        public EulaPage(EulaPageViewModel vm, Action onAccept, Action onReject)
		{
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
            this.BindingContext = vm;
            this.showAcceptButtons = vm.ShowAcceptButtons;

            this.onAccept = onAccept;
            this.onReject = onReject;

            
            // Only http and https navigations are cancelled and opened externally; other schemes
            // proceed inside the web view.
            MainWebView.Navigating += (s, e) =>
            {
                var url = new Uri(e.Url);
                var scheme = url.Scheme.ToLowerInvariant();
                        
                if (scheme == "http" || scheme == "https")
                {
                    e.Cancel = true;
                    Device.OpenUri(url);
                }
            };

            var webSource = new HtmlWebViewSource();
            webSource.Html = vm.EulaHtml;
            MainWebView.Source = webSource;

            if (!vm.ShowAcceptButtons)
            {
                ButtonsWrapper.IsVisible = false;
            }

        }

        /// <summary>
        /// With accept buttons shown, back counts as rejection, which in the startup flow closes
        /// the app; otherwise it just pops this page.
        /// </summary>
        public void Back(System.Object sender, System.EventArgs args)
        {
            if (showAcceptButtons)
            {
                this.onReject.Invoke();
            }
            else
            {   
                this.Navigation.PopAsync(true);
            }
        }

        public void OnAccept(System.Object sender, System.EventArgs args)
        {
            this.onAccept.Invoke();
        }

        public void OnReject(System.Object sender, System.EventArgs args)
        {
            this.onReject.Invoke();
        }

        void PrivacyPolicy_Clicked(object sender, EventArgs e)
        {
            // The current translation's language id is passed as a query parameter.
            Device.OpenUri(new Uri($"https://go.vendor.example/privacypolicylandingpage?lng={Translation.t("LANGUAGE_ID")}&segment=business"));
        }
    }
}
