/*
 * Shows the settings screen, where the user turns PIN protection, biometric unlock and IP approval
 * on or off, and also offers change-PIN, reset-IP-locations and about entries. Each setting has a
 * left-to-right and a right-to-left switch, and UpdateUi sets both from SecureStorage and the view
 * model. Toggled handlers are attached in OnAppearing only after UpdateUi has run, so those set
 * values do not reach the handlers, and they are detached again on disappearing. Changes that need
 * PIN confirmation are passed to TokenController.unlock with a command. Rejected toggles are
 * reverted through SafeToggle, which uses the toggling list to stop the handlers from reacting to
 * the revert.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using com.alrilix.tokenlib.config;
using com.alrilix.tokencontroller;
using com.alrilix.tokenlib.storage;
using TokenLib.Standard;

namespace XTokenPortable
{
    public partial class SettingsPage : ContentPage
    {
        // View Model class
        SettingsPageViewModel model = new SettingsPageViewModel();
        /// <summary>
        /// Switches that SafeToggle is currently reverting; the biometric and IP-approval handlers
        /// return early for any switch in this list.
        /// </summary>
        List<Switch> toggling = new List<Switch>();

        public SettingsPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent(); // resides in SettingsPage.xaml.g.cs, is attached by partial class
            BackgroundColor = ThemeHelper.getInstance().BackgroundColor; // has to be overwritten, xaml binding doesn't work
            BindingContext = model;

            model.BindTranslation(this, ContentPage.TitleProperty, "MENU_SETTINGS");

            UpdateLanguage();
            PlatformTools.Get(); // Initializes PlatformTools

            UpdateUi();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Refreshes switch states before the handlers are attached, so showing the stored
            // values triggers no unlock or notification.
            UpdateUi();
            usePinSwitch_ltr.Toggled += UsePinSwitch_Toggled;
            usePinSwitch_rtl.Toggled += UsePinSwitch_Toggled;
            biometricSwitch_ltr.Toggled += BiometricSwitch_Toggled;
            biometricSwitch_rtl.Toggled += BiometricSwitch_Toggled;
            ipApprovalSwitch_ltr.Toggled += IpApprovalSwitch_Toggled;
            ipApprovalSwitch_rtl.Toggled += IpApprovalSwitch_Toggled;
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Detaching keeps each later OnAppearing from adding a second subscription, which
            // would make every toggle run its handler twice.
            usePinSwitch_ltr.Toggled -= UsePinSwitch_Toggled;
            usePinSwitch_rtl.Toggled -= UsePinSwitch_Toggled;
            biometricSwitch_ltr.Toggled -= BiometricSwitch_Toggled;
            biometricSwitch_rtl.Toggled -= BiometricSwitch_Toggled;
            ipApprovalSwitch_ltr.Toggled -= IpApprovalSwitch_Toggled;
            ipApprovalSwitch_rtl.Toggled -= IpApprovalSwitch_Toggled;
        }

        private void UpdateUi()
        {
            // The stored PIN flag drives both PIN switches and whether the change-PIN entry is
            // visible at all.
            bool pinrequired = SecureStorage.getInstance().getPinRequired();
            usePinSwitch_ltr.IsToggled = pinrequired;
            usePinSwitch_rtl.IsToggled = pinrequired;

            if (pinrequired)
                changePinFrame.IsVisible = true;
            else
                changePinFrame.IsVisible = false;

            // The biometric switch shows on only when the model enables it and biometrics are set;
            // when it is disabled, IsBiometricsSet is not called and the switch shows off.
            biometricSwitch_ltr.IsToggled = model.BiometricsSwitchEnabled ? model.IsBiometricsSet() : false;
            biometricSwitch_rtl.IsToggled = model.BiometricsSwitchEnabled ? model.IsBiometricsSet() : false;
            ipApprovalSwitch_ltr.IsToggled = model.IsIpApprovalRequired;
            ipApprovalSwitch_rtl.IsToggled = model.IsIpApprovalRequired;
        }

        public void CloseSideMenu(object sender, EventArgs args)
        {
            // The returned task is not awaited, so this returns before navigation finishes.
            Navigation.PopToRootAsync();
        }

        void UpdateLanguage()
        {
            // title bar
            settingsTitle.Text = Translation.t("MENU_SETTINGS").ToUpper();
            otherTitle.Text = Translation.t("MENU_OTHER").ToUpper();

            // menu entries
            usePinLabel.Text = Translation.t("SETTINGS_PIN_AUTHENTICATION_TITLE");
            usePinLabelDetail.Text = Translation.t("SETTINGS_PIN_AUTHENTICATION_DESCRIPTION");
            pinLabel.Text = Translation.t("MENU_CHANGE_PIN");

            // TouchId gets its own title but shares the fingerprint detail text; any unlisted auth
            // type falls back to the fingerprint texts.
            switch (model.GetBiometricsHelper().GetDeviceAuthType())
            {
                case DeviceAuthType.TouchId:
                    biometricLabel.Text = Translation.t("BIOMETRICS_TOUCHID_USE");
                    biometricLabelDetail.Text = Translation.t("BIOMETRICS_FINGERPRINT_USE_DETAIL");
                    break;
                case DeviceAuthType.Fingerprint:
                    biometricLabel.Text = Translation.t("BIOMETRICS_FINGERPRINT_USE");
                    biometricLabelDetail.Text = Translation.t("BIOMETRICS_FINGERPRINT_USE_DETAIL");
                    break;
                case DeviceAuthType.FaceId:
                    biometricLabel.Text = Translation.t("BIOMETRICS_FACEID_USE");
                    biometricLabelDetail.Text = Translation.t("BIOMETRICS_FACEID_USE_DETAIL");
                    break;

                default:
                    biometricLabel.Text = Translation.t("BIOMETRICS_FINGERPRINT_USE");
                    biometricLabelDetail.Text = Translation.t("BIOMETRICS_FINGERPRINT_USE_DETAIL");
                    break;
            }
            ipApprovalLabel.Text = Translation.t("IPAPPROVAL_LABEL");
            ipApprovalLabelDetail.Text = Translation.t("IPAPPROVAL_LABEL_DETAIL");
            ipApprovalResetLabel.Text = Translation.t("IPAPPROVAL_REMOVE_LABEL");
            ipApprovalResetLabelDetail.Text = Translation.t("IPAPPROVAL_REMOVE_LABEL_DETAIL");
            aboutLabel.Text = Translation.t("MENU_ABOUT");
        }


        public void OnPinTapped(object sender, EventArgs args)
        {
            SetUpPin();
        }

        private void SetUpPin()
        {
            // With a PIN already in use, changing it first goes through unlock with
            // SelectChangePin; without one, the change-PIN screen opens directly on the main
            // thread.
            if (SecureStorage.getInstance().getPinRequired())
            {
                TokenController.getInstance().unlock(OnUnlockCommand.SelectChangePin);
            }
            else
            {
                Device.BeginInvokeOnMainThread(() => {
                    if (Navigation.NavigationStack.Count == 0)
                    {
                        //if we are not on the stack anymore we have to ignore this event
                        return;
                    }

                    TokenController.getInstance().selectChangePin();
                });
            }
        }

        public void OnIpApprovalResetTapped(object sender, EventArgs args)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Stored IP locations are removed only when the user confirms; cancelling leaves
                // them in place.
                PlatformTools.Get().ShowDialog(Translation.t("IPAPPROVAL_REMOVE_DIALOG_TITLE"), Translation.t("IPAPPROVAL_REMOVE_DIALOG_MESSAGE"), Translation.t("MENU_DELETE"), Translation.t("MENU_CANCEL"), (result) =>
                {
                    if (result)
                    {
                        new IPChecker(PlatformTools.Get().GetRootPath()).RemoveAllIpLocations();
                    }
                });
            });
        }

        public void OnAboutTapped(object sender, EventArgs args)
        {
            Device.BeginInvokeOnMainThread(() => {
                TokenController.getInstance().selectAbout();
            });
        }

        private void UsePinSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            Switch sw = sender as Switch;
            if (sw != null)
            {
                // Neither branch writes the switch state to storage here; UpdateUi reads the
                // stored flag back the next time the page appears.
                if (sw.IsToggled)
                {
                    SetUpPin();
                }
                else
                {
                    // remove pin
                    TokenController.getInstance().unlock(OnUnlockCommand.RemovePin);
                }
            }
        }

        private void BiometricSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            Switch sw = sender as Switch;
            if (sw != null)
            {
                // don't react on this toggle event program flow and the user input gets mixed up / too much switch flickering
                if (toggling.Contains(sw))
                {
                    return;
                }

                // The switch is forced back off, so it never stays on while the model disallows
                // biometrics.
                if (!model.BiometricsSwitchEnabled)
                {
                    // Biometrics can only be used when pin is being used as well
                    TokenController.getInstance().showNotification(
                        Translation.t("IPAPPROVAL_PIN_REQUIRED"),
                        Translation.t("IPAPPROVAL_PIN_REQUIRED_TITLE"),
                        TokenController.CALLBACK_NOTHING);
                    SafeToggle(sw, false);
                    return;
                }

                // Turning biometrics off still needs an unlock, carried out through the
                // SetBiometricsSetToFalse command.
                if (!sw.IsToggled)
                {
                    // remove biometrics
                    TokenController.getInstance().unlock(OnUnlockCommand.SetBiometricsSetToFalse);
                }
                else
                {
                    // this could lead to a system root / jailbreak state
                    if (model.HasErrors())
                    {
                        // The model's error text follows the translated heading after a blank
                        // line, and the switch is then reverted to off.
                        string errorString = Translation.t("BIOMETRICS_FIX_PROBLEMS") + Environment.NewLine + Environment.NewLine + model.Errors;
                        TokenController.getInstance().showNotification(errorString, Translation.t("BIOMETRICS_BIOMETRIC"), TokenController.CALLBACK_NOTHING);
                        SafeToggle(sw, false);
                        return;
                    }

                    // every token does have its own setting for using biometrics
                    if (!model.IsBiometricsAllowed)
                    {
                        // The notice lists the names of the tokens that deny biometrics, because
                        // one such token is enough to block the setting.
                        string message = Translation.t("BIOMETRICS_USING_DENIED_TOKENS") + ": " + Environment.NewLine + TokenController.getInstance().getNamesOfTokensWithBiometricsDenied();
                        TokenController.getInstance().showNotification(message, Translation.t("BIOMETRICS_BIOMETRIC"), TokenController.CALLBACK_NOTHING);
                        SafeToggle(sw, false);
                        return;
                    }

                    // set up biometrics
                    TokenController.getInstance().unlock(OnUnlockCommand.SavePinWithBiometrics);
                }
            }
        }

        private void IpApprovalSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            Switch sw = sender as Switch;
            if (sw != null)
            {
                // don't react on this toggle event program flow and the user input gets mixed up / too much switch flickering
                if (toggling.Contains(sw))
                {
                    return;
                }

                // The new state is read before any revert, because SafeToggle changes IsToggled
                // later.
                bool value = sw.IsToggled;

                if (!SecureStorage.getInstance().getPinRequired())
                {
                    TokenController.getInstance().showNotification(Translation.t("IPAPPROVAL_PIN_REQUIRED"), Translation.t("IPAPPROVAL_PIN_REQUIRED_TITLE"), TokenController.CALLBACK_NOTHING);
                    // Without a PIN, the switch returns to the model's current value rather than
                    // to false, so it goes back to whatever was shown before the tap.
                    SafeToggle(sw, model.IsIpApprovalRequired);
                }
                else
                {
                    // With a PIN in place, the new value is saved at once, with no unlock step.
                    SecureStorage.getInstance().SetIpApprovalRequired(value);
                }
            }
        }

        private void SafeToggle(Switch sw, bool value)
        {
            // Example: the biometric switch is turned on while disabled, so the handler calls
            // SafeToggle(sw, false); after 200 ms, setting IsToggled raises Toggled again, the
            // handler finds sw in toggling and returns, and only then is sw removed.
            toggling.Add(sw); // one toggle at a time
            Task.Run(async delegate
            {
                // The delay runs on a background task, so the UI thread is not blocked while
                // waiting.
                await Task.Delay(200); // wait to let the original event exit

                // The switch change and the list update go back to the main thread because they
                // touch UI controls.
                Device.BeginInvokeOnMainThread(() => {
                    sw.IsToggled = value; // revert the switch back
                    toggling.Remove(sw); // at last remove lock for the next toggle
                });
            });
        }
    }
}
