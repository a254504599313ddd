/*
 * Shows one OTP control per token in the bound view model, or a placeholder when every token is a
 * demo token. Refresh rebuilds the controls in the same order as model.TokenList, because the 100
 * ms timer and ShowOtpCallback both find a control by its list index. While the page is visible,
 * the timer asks the token controller for a new OTP when a control needs one and otherwise only
 * refreshes that control's display. Adding and removing tokens go through a PIN unlock when
 * storage requires one, and removal keeps the pending token id in a field until RemoveToken runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TokenLib;
using com.alrilix.tokencontroller;
using com.alrilix.tokenlib.storage;
using com.alrilix.tokenlib.config;
using Xamarin.Forms;


namespace XTokenPortable
{
    public partial class HomePage : ContentPage
    {
        HomePageViewModel model;

        /// <summary>
        /// Kept parallel to model.TokenList by index; Refresh replaces it with a new list.
        /// </summary>
        List<HomePageOtp> otpControls = new List<HomePageOtp>();

        Boolean pageShown = false;
        /// <summary>
        /// Stops OnAppearing from starting a second timer while the first is still ticking.
        /// </summary>
        Boolean timerRuns = false;

        /// <summary>
        /// Keeps the id across the PIN prompt so that RemoveToken can still act after the unlock.
        /// </summary>
        string tokenIdToRemove;

        public HomePage(HomePageViewModel vm)
        {
            NavigationPage.SetHasNavigationBar(this, false);

            InitializeComponent();

            SetViewModel(vm);

            UpdateLanguage();
        }

        public void UpdateLanguage()
        {
            noAccounts_title.Text = Translation.t("NO_ACCOUNTS_TITLE");
            noAccounts_description.Text = Translation.t("NO_ACCOUNTS_DESCRIPTION");

            accountsTitle.Text = Translation.t("MENU_ACCOUNTS").ToUpper();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            pageShown = true;

            if (!timerRuns)
            {
                timerRuns = true;

                Device.StartTimer(TimeSpan.FromMilliseconds(100), () => {

                    // Returning false ends Device.StartTimer, so the timer stops on the first tick
                    // after OnDisappearing. If the page reappears before that tick, pageShown is
                    // true again and the same timer keeps running.
                    timerRuns = pageShown;

                    // Ticks do nothing until secure storage reports it is ready.
                    if (timerRuns && SecureStorage.getInstance().getReady())
                    {
                        for (int i = 0; i < model.TokenList.Count; i++)
                        {
                            // Skips tokens that have no control yet, for example when TokenList
                            // has grown and Refresh has not run.
                            if (otpControls.Count > i)
                            {
                                HomePageOtp otpControl = otpControls[i];

                                if (otpControl.IsAutoChanging())
                                {
                                    if (otpControl.NeedsNewOtp())
                                    {
                                        TokenController.getInstance().selectToken(i, true);
                                    }
                                    else
                                    {
                                        otpControl.RefreshOTPDisplay();
                                    }
                                }
                            }
                        }
                    }

                    return timerRuns;
                });
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            pageShown = false;
        }

        public void Add(object sender, EventArgs args)
        {
            if (SecureStorage.getInstance().getPinRequired())
            {
                TokenController.getInstance().unlock(OnUnlockCommand.AddToken);
            }
            else
            {
                // Without a required PIN, camera permission is requested directly on the main
                // thread.
                Device.BeginInvokeOnMainThread(() => DependencyService.Get<TokenLib.IPlatformTools>().RequestCameraPermisions());
            }
        }

        public void Remove(string tokenID)
        {
            tokenIdToRemove = tokenID;

            // check if pin is active and is required to delete a token -> show pin popup on success
            if (SecureStorage.getInstance().getPinRequired())
            {
                TokenController.getInstance().unlock(OnUnlockCommand.RemoveToken);
            }
            else
            {
                RemoveToken();
            }
        }

        public void RemoveToken()
        {
            // A null or blank id does nothing, so a second call after a deletion is harmless.
            if (!String.IsNullOrWhiteSpace(tokenIdToRemove))
            {
                // The lambda reads the field when it runs on the main thread, and the field is
                // cleared only after the delete call.
                Device.BeginInvokeOnMainThread(() => {
                    TokenController.getInstance().deleteToken(tokenIdToRemove);
                    tokenIdToRemove = null;
                });
            }
        }

        public void ShowSideMenu(Object sender, EventArgs args)
        {
            Navigation.PushAsync(new SettingsPage());
        }

        public void SetViewModel(HomePageViewModel vm)
        {
            model = vm;
            BindingContext = model;
        }

        public void Refresh()
        {
            StackLayout tokenListLayout = new StackLayout();
            tokenListLayout.SetBinding(StackLayout.BackgroundColorProperty, new Binding("Theme.BackgroundColor"));
            tokenListLayout.VerticalOptions = LayoutOptions.Start;
            tokenListLayout.HorizontalOptions = LayoutOptions.Fill;
            tokenListLayout.Spacing = 10;
            tokenListLayout.Padding = 10;

            otpControls = new List<HomePageOtp>();

            bool hasAnyAccount = false;
            // For example, a list with only demo tokens shows the no-accounts wrapper, while one
            // real token makes every token appear, demo tokens included.
            foreach (HomePageViewModel.Token t in ((BindingContext as HomePageViewModel).TokenList))
            {
                if (!t.Demo)
                {
                    hasAnyAccount = true;
                    break;
                }
            }

            if (hasAnyAccount)
            {
                int i = 0;

                foreach (HomePageViewModel.Token t in (BindingContext as HomePageViewModel).TokenList)
                {
                    // i++ gives each control its position in TokenList, which the timer and
                    // ShowOtpCallback rely on.
                    HomePageOtp otpControl = new HomePageOtp(t, i++, this);

                    tokenListLayout.Children.Add(otpControl);
                    otpControls.Add(otpControl);
                }

                wrapper_noAccounts.IsVisible = false;
                wrapper_accounts.IsVisible = true;
            }
            else
            {
                wrapper_accounts.IsVisible = false;
                wrapper_noAccounts.IsVisible = true;
            }

            // Replacing the whole content drops the previous controls from the view.
            scrollTokenList.Content = tokenListLayout;
        }

        public void ShowOtpCallback(string otpString, DateTime? validityBegin, DateTime? validityEnd, string tokenId, bool refreshOnly)
        {
            // find the control associated with this token -> search for the index of the token
            int? index = GetControlIndex_orNull(tokenId);

            // An unknown token id, or a control list shorter than the index, leaves every control
            // untouched.
            if (index != null && otpControls.Count > index)
            {
                HomePageOtp otpControl = otpControls[(int)index];

                otpControl.SetOtpData(otpString, validityBegin, validityEnd);

                // refresh displayed OTP
                if (otpControl.IsAutoChanging()) { otpControl.RefreshOTPDisplay(); }

                // show otp in home if not refreshing only
                if (!refreshOnly)
                {
                    // ShowOTP is called only when refreshOnly is false, so a refresh-only callback
                    // updates the data without showing the OTP.
                    otpControl.ShowOTP();
                }
            }
        }

        int? GetControlIndex_orNull(string tokenId)
        {
            // Pairs each token with its position and keeps the first whose Id matches, so a
            // duplicate id resolves to its first occurrence. FirstOrDefault returns null when
            // nothing matches.
            var res = model.TokenList.Select((item, i) => new { item, i }).Where(x => x.item.Id == tokenId).FirstOrDefault();
            if (res == null) return null;
            else return res.i;
        }

        public void HideOTP()
        {
            // Hides the OTP on every current control through its HideOTPFast method.
            foreach (HomePageOtp o in otpControls)
            {
                o.HideOTPFast();
            }
        }
    }
}
