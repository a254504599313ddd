/*
 * Page that runs a camera scanner limited to QR codes and routes the decoded text. Each scan
 * result stops analysis and hides the scanner view. Then, on the main thread, the text is tried
 * first as an activation link on one of three fixed hosts, then as a GA URL converted into a
 * command. If neither accepts it, the page pops itself and shows a bad-link notification.
 * BuildScanner is called in the constructor and again in OnAppearing, so each appearance gets a
 * new scanner view, and OnDisappearing stops scanning. Failures in the constructor are logged, not
 * rethrown.
 */
using com.alrilix.port;
using com.alrilix.tokencontroller;
using com.alrilix.tokenlib.commands;
using com.alrilix.tokenlib.config;
using com.alrilix.tokenlib.utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;
using Thread = System.Threading.Thread;

namespace XTokenPortable
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CustomScanPage : ContentPage
    {

        ZXingScannerView zxing;
        ZXingDefaultOverlay overlay;
        /// <summary>
        /// BuildScanner reads this list, so it is assigned in the constructor before BuildScanner
        /// is first called.
        /// </summary>
        private List<ZXing.BarcodeFormat> options;

        public CustomScanPage(CustomScanPageViewModel vm)
        {
            try
            {
                NavigationPage.SetHasNavigationBar(this, false);

                InitializeComponent();
                BindingContext = vm;
                scanTestLabel.Text = Translation.t("LABEL_SCAN_TEXT");

                this.options = new List<ZXing.BarcodeFormat>
                {
                    ZXing.BarcodeFormat.QR_CODE
                };

                BuildScanner();
            }
            catch (Exception e)
            {
                TokenLib.Logger.LogImportant(nameof(CustomScanPage), e.Message);
            }
        }

        /// <summary>
        /// The first handler that returns true ends handling. Activation links are checked before
        /// GA URLs.
        /// </summary>
        private void HandleScannedText(string text)
        {
            if (tryHandleAlrilixActivationLink(text)) return;
            if (tryHandleGA(text)) return;

            ShowQRError(Translation.t("TITLE_BAD_LINK"), Translation.t("MESSAGE_BAD_LINK_IN_QR_CODE"));
        }

        private void ShowQRError(string title, string message)
        {
            // The pop is awaited before the notification, so this page has left the navigation
            // stack when the message is shown.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await this.Navigation.PopAsync();  //this page
                TokenController.getInstance().showNotification(message, title, TokenController.CALLBACK_NOTHING);
                return;
            });
        }

        private bool tryHandleAlrilixActivationLink(string text)
        {
            var alrilixLinks = new List<string>();
            alrilixLinks.Add("https://m.token.example");
            alrilixLinks.Add("https://m.tokenbeta.example");
            alrilixLinks.Add("https://m.tokenrs.example");

            // The scanned link's scheme and host (lowercased by Uri) must be one of these, so
            // letter case is ignored. Once one matches, this returns true even if activation
            // fails later.
            if (!Uri.TryCreate(text, UriKind.Absolute, out Uri link) || !alrilixLinks.Contains(link.GetLeftPart(UriPartial.Scheme) + link.Host)) return false;

            // Activation runs later on the main thread. An HTTPException gives a network message,
            // chosen by whether a network login is still incomplete. Any other exception gives the
            // bad-link message.
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    App.completeActivation(text);
                }
                catch (Exception e)
                {
                    if (e is HTTPException)
                    {
                        ShowQRError(Translation.t("TITLE_ERROR"), Translation.t(NetworkStateUtil.networkLoginNotCompleted() ? "ERROR_NETWORK_LOGIN_NOT_COMPLETED" : "ERROR_NETWORK_PROBLEM"));
                    }
                    else
                    {
                        ShowQRError(Translation.t("TITLE_BAD_LINK"), Translation.t("MESSAGE_BAD_LINK_IN_QR_CODE"));
                    }
                }
            });
            // The lambda is only queued, so true is returned before activation has run.
            return true;
        }

        private bool tryHandleGA(string text)
        {
            string command;
            try
            {
                command = ThirdPartyCommands.GAUrlToAlrilixCommand(text);
            }
            catch (Exception)
            {
                // Any exception from the conversion means the text is not accepted as a GA URL, so
                // the caller falls through to the bad-link error.
                return false;
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                // The converted command is wrapped in a response with HTTP_OK status and passed to
                // getURLSucceeded with a null second argument.
                HTTPResponse response = new HTTPResponse(HTTPResponse.HTTP_OK, command);
                TokenController.getInstance().getURLSucceeded(response, null);
            });
            return true;
        }

        public void Back(object sender, EventArgs args)
        {
            // Pops with animation; the returned task is not awaited.
            this.Navigation.PopAsync(true);
        }

        void BuildScanner()
        {
            zxing = new ZXingScannerView()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                AutomationId = "zxingScannerView",
            };

            zxing.Options.PossibleFormats = options;

            // Analysis is switched off and the view hidden first, so no further results arrive
            // while the text is handled. Handling is queued in a second main-thread dispatch, so
            // it runs after this one finishes.
            zxing.OnScanResult += (result) =>
                Device.BeginInvokeOnMainThread(() =>
                {
                    zxing.IsAnalyzing = false;
                    zxing.IsVisible = false;

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        HandleScannedText(result.Text);
                        return;
                    });
                });

            overlay = new ZXingDefaultOverlay
            {
                ShowFlashButton = zxing.HasTorch,
                AutomationId = "zxingDefaultOverlay",
                Opacity = 0.5
            };
            // Each click flips the torch between on and off.
            overlay.FlashButtonClicked += (sender, e) =>
        {
            zxing.IsTorchOn = !zxing.IsTorchOn;
        };

            Grid grid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };

            // Both children share the grid's single cell, and the overlay is added second, so it
            // is drawn above the scanner.
            grid.Children.Add(zxing);
            grid.Children.Add(overlay);

            // Clearing first removes any grid from an earlier BuildScanner call, so scanners do
            // not pile up.
            scanContent.Children.Clear();
            scanContent.Children.Add(grid);
        }

        protected override void OnAppearing()
        {
            BuildScanner();
            base.OnAppearing();
            // Scanning starts on the scanner view just built by BuildScanner.
            zxing.IsScanning = true;
        }
        protected override void OnDisappearing()
        {
            // Scanning stops before the base handler runs.
            zxing.IsScanning = false;
            base.OnDisappearing();
        }
    }
}
