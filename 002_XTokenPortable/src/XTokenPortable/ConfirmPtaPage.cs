/*
 * Shows a pending push-authentication challenge and lets the user approve or reject it, filling
 * the view model and the user, IP and time labels from the challenge data. Approving signs the
 * challenge through the token controller. When a PIN is required and the IP address is not known
 * for the token, a three-choice dialog asks first whether to remember the IP, approve once or
 * cancel. Rejecting shows a toast, returns to the main menu and, when the current application is
 * App, finishes the push. When App.closeAppAfterPush is set, the buttons are swapped for a wait
 * indicator instead of leaving the page.
 */
using System;
using TokenLib;
using TokenLib.Standard;
using Xamarin.Forms;
using com.alrilix.tokencontroller;
using com.alrilix.tokenlib.config;
using com.alrilix.tokenlib.pta;
using com.alrilix.tokenlib.storage;

namespace XTokenPortable
{
    public partial class ConfirmPtaPage : ContentPage
    {
        private PtaChallengeData ptaData;
        private double lastWidth = 0;
        private double lastHeight = 0;
        private IPlatformTools platformTools;

        /// <summary>
        /// Set true in OnAppearing and false in OnDisappearing, so code outside the page can tell
        /// whether it is on screen.
        /// </summary>
        public static bool InConfirmPtaPage { get; private set; }

        public ConfirmPtaPage(ConfirmPtaViewModel vm, PtaChallengeData data)
        {
            platformTools = DependencyService.Get<IPlatformTools>();
            InitializeComponent();
            NavigationPage.SetHasBackButton(this, false);
            NavigationPage.SetHasNavigationBar(this, false);
            this.ptaData = data;

            // An empty challenge has nothing to confirm, so control returns to the main menu and
            // the view model, binding context and labels are left unfilled.
            if (ptaData.isEmpty())
            {
                TokenController.getInstance().selectMainMenu();
                return;
            }

            vm.PtaToken = ptaData.token;
            vm.PtaComponent = ptaData.component;
            vm.PtaIdenticon = ptaData.challengeID;
            string time = ptaData.timeStamp.HasValue ? DateTimeFormatter.LocalDateTimeFromTimestamp(ptaData.timeStamp.Value) : string.Empty;
            BindingContext = vm;

            // For example, realm "corp" and user "user1" show as "corp \ user1"; with no realm
            // only the user name is shown.
            user_value.Text = !string.IsNullOrEmpty(ptaData.realm) ? (ptaData.realm + " \\ " + ptaData.userName) : ptaData.userName;
            ip_value.Text = ptaData.ipAddress;
            time_value.Text = time;

            var authData = TokenController.getInstance().getPushAuthData();

            // When the stored push auth data is already approved and asks for IP approval, the
            // dialog opens at once, without waiting for the Approve button.
            if (SecureStorage.getInstance().getPinRequired() &&
                authData.isApproved &&
                authData.needApproveIP)
            {
                ShowIpConfirmDialog();
            }
        }

        public void Back(object sender, System.EventArgs args)
        {
            Navigation.PopAsync(true);
        }

        void TurnWaiting()
        {
            ButtonsWrapper.IsVisible = false;
            WaitIndicatorWrapper.IsVisible = true;
        }

        public void ApproveButtonClicked(object sender, System.EventArgs e)
        {
            if(SecureStorage.getInstance().getPinRequired())
            {
                IPChecker ipChecker = new IPChecker(platformTools.GetRootPath());
                // Only PIN-protected setups check the IP; an unknown IP diverts to the dialog
                // instead of signing.
                if(!ipChecker.KnownIp(ptaData.tokenID, ptaData.ipAddress))
                {
                    ShowIpConfirmDialog();
                    return;
                }
            }

            AcceptPush();
        }

        public void ShowIpConfirmDialog()
        {
            // The buttons map in order to the callbacks: approve stores the IP and signs, approve
            // once signs without storing it, and cancel does nothing and leaves the page open.
            platformTools.ShowDialog(
                Translation.t("PTA_IP_APPROVAL_TITLE"),
                Translation.t("PTA_IP_APPROVAL_TEXT"),
                Translation.t("CONFIRM_PTA_APPROVE"), 
                Translation.t("CONFIRM_PTA_APPROVEONCE"),
                Translation.t("CONFIRM_PTA_CANCEL"),
                () => 
                {
                    IPChecker ipChecker = new IPChecker(platformTools.GetRootPath());
                    ipChecker.SaveIp(ptaData.ipAddress);
                    AcceptPush();
                },
                () =>
                {
                    AcceptPush();
                },
                () => 
                {
                } );
        }

        private void AcceptPush()
        {
            TokenController tokenController = TokenController.getInstance();
            tokenController.sign(ptaData.challenge, ptaData.tokenID, false);
            // Stored push auth data is cleared once the challenge has been signed.
            tokenController.setPushAuthData(null, null, false);
            // With close-after-push set, the page stays and shows the wait indicator; otherwise
            // control goes to the main menu.
            if(Xamarin.Forms.Application.Current is App && App.closeAppAfterPush)
            {
                TurnWaiting();
            }
            else
            {
                tokenController.selectMainMenu();
            }
        }

        public void RejectButtonClicked(object sender, System.EventArgs e)
        {
            RejectPush();
        }

        private void RejectPush()
        {
            PlatformTools.Get().ShowToast(Translation.t("PTA_SENDING_REJECTED"), false, false);
            // Rejection sends no signature; the page only navigates away and then lets App finish
            // the push.
            TokenController.getInstance().selectMainMenu();
            App app = Xamarin.Forms.Application.Current as App;
            if (app != null)
            {
                if (App.closeAppAfterPush)
                {
                    TurnWaiting();
                }
                app.FinishPush();
            }
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Restores the buttons in case an earlier TurnWaiting left only the wait indicator
            // visible.
            WaitIndicatorWrapper.IsVisible = false;
            ButtonsWrapper.IsVisible = true;
            InConfirmPtaPage = true;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            InConfirmPtaPage = false;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Acts only on a real size change; for example, 800 by 400 hides both labels, while
            // 400 by 800 shows them.
            if (width != lastWidth || height != lastHeight)
            {
                bool isLandscapeOrientation = width > height;
                ApproveLabel.IsVisible = !isLandscapeOrientation;
                RejectLabel.IsVisible = !isLandscapeOrientation;
                lastWidth = width;
                lastHeight = height;
            }
        }
    }
}
