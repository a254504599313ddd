/*
 * Lets the user pick a new PIN and confirm it, then either creates a new token store or changes
 * the PIN of the current one through the TokenController singleton, depending on the view model's
 * CreateNewStorage flag. Focus moves from the new-PIN entry to the confirm entry, and completing
 * the confirm entry submits. After a successful submit, any earlier biometric key is removed, and
 * the user may be offered to store the new PIN for biometric unlock. Both the on-screen back
 * handler and the hardware back button go through the same Back(Action) rule, which does not
 * simply pop the page while a new store is being created.
 */
using System;
using Xamarin.Forms;
using XTokenPortable;
using TokenLib.Standard;
using com.alrilix.tokencontroller;
using com.alrilix.tokenlib.config;
using com.alrilix.tokenlib.storage;

namespace XTokenPortable
{
	public partial class ChoosePinPage : KeyboardResizingAwareContentPage
	{
        /// <summary>
        /// Shared view model, also the BindingContext; OnSubmit and Back read CreateNewStorage and
        /// the biometrics queries from it.
        /// </summary>
        ChoosePinPageViewModel model;

        public ChoosePinPage (ChoosePinPageViewModel vm)
		{
            // With the bar hidden, leaving the page goes through the Back handler or the hardware
            // back button.
            NavigationPage.SetHasNavigationBar(this, false);

            InitializeComponent();

            model = vm;
            BindingContext = model;

            // Runs on every appearance, so returning to the page puts the cursor back in the
            // new-PIN field.
            Appearing += (sender, e) =>
            {
                NewPinEntry.Focus();
            };

            NewPinEntry.Completed += (s, e) =>
            {
                ConfirmPinEntry.Focus();
            };

            ConfirmPinEntry.Completed += (s, e) =>
            {
                OnSubmit(s, e);
            };
        }

        /// <summary>
        /// Passes a page pop as the default action, so the same new-store rule as the hardware back
        /// button applies.
        /// </summary>
        public void Back(object sender, EventArgs args)
        {
            Back(() =>
            {
                Navigation.PopAsync();
            });
        }

        /// <summary>
        /// Reflects only the Entry that raised the event, so PinEntered is true while that entry
        /// has any text.
        /// </summary>
        public void TextChanged(object sender, EventArgs args)
        {
            model.PinEntered = !String.IsNullOrEmpty((sender as Entry).Text);
        }

        void OnSubmit(object sender, EventArgs e)
        {
            // Null texts become "", so the empty check below treats an untouched entry like a
            // cleared one.
            string newPin = NewPinEntry.Text ?? "";
            string confirmPin = ConfirmPinEntry.Text ?? "";

            // With no new PIN nothing is submitted and the entries keep their text; the confirm
            // PIN may be empty and is left to the controller to compare.
            if (String.IsNullOrEmpty(newPin))
            {
                return;
            }

            // The entries are cleared before the controller call, so the typed PINs do not stay on
            // screen whether the call succeeds or not.
            NewPinEntry.Text = "";
            ConfirmPinEntry.Text = "";

            bool success;
            // selectMainMenu is false only when creating a new store and the biometrics dialog
            // will be shown, so no main menu follows the call; a PIN change always goes on to it.
            bool selectMainMenu = !model.CreateNewStorage || !model.ShowUseBiometricsDialog();

            if (model.CreateNewStorage)
            {
                success = TokenController.getInstance().createNewStorage(newPin, confirmPin, selectMainMenu);
            }
            else
            {
                success = TokenController.getInstance().doChangePin(newPin, confirmPin, selectMainMenu);
            }

            // Read before the flag is cleared below, so the change-PIN branch further down still
            // sees whether biometrics were set before this submit.
            var isBiometricsSet = model.IsBiometricsSet();
            // After a successful create or change, the earlier biometric key and flag are dropped;
            // biometrics come back only if the user accepts the dialog below.
            if (success && isBiometricsSet)
            {
                SecureStorage.getInstance().SetBiometricsSet(false);
                model.GetBiometricsHelper().DeleteKey();
            }

            // New store on a device with biometric hardware; a new store without detected hardware
            // matches none of these branches and nothing further happens here.
            if (success && model.CreateNewStorage && model.BiometricHardwareDetected)
                try
                {
                    IBiometricsHelper biometricsHelper = model.GetBiometricsHelper();
                    if (model.ShowUseBiometricsDialog())
                    {
                        string message, title;
                        // Chooses wording for the device's authentication type; any type other
                        // than TouchId or FaceId uses the fingerprint texts.
                        switch (biometricsHelper.GetDeviceAuthType())
                        {
                            case (DeviceAuthType.TouchId):
                                message = Translation.t("BIOMETRICS_TOUCHID_USE");
                                title = Translation.t("BIOMETRICS_TOUCHID_ENABLE");
                                break;
                            case (DeviceAuthType.Fingerprint):
                                message = Translation.t("BIOMETRICS_FINGERPRINT_USE");
                                title = Translation.t("BIOMETRICS_FINGERPRINT_ENABLE");
                                break;
                            case (DeviceAuthType.FaceId):
                                message = Translation.t("BIOMETRICS_FACEID_USE");
                                title = Translation.t("BIOMETRICS_FACEID_ENABLE");
                                break;
                            default:
                                message = Translation.t("BIOMETRICS_FINGERPRINT_USE");
                                title = Translation.t("BIOMETRICS_FINGERPRINT_ENABLE");
                                break;
                        }
                        // ShowDialog takes a callback, so this method returns before the user
                        // answers; newPin is captured for SaveAlrilixPin.
                        PlatformTools.Get().ShowDialog(title, message, Translation.t("MENU_ENABLE"), Translation.t("MENU_NO"), useBiometricsPin =>
                        {
                            if (useBiometricsPin)
                            {
                                try
                                {
                                    biometricsHelper.SaveAlrilixPin(newPin, true, null);
                                }
#pragma warning disable CS0168 // Variable is declared but never used
                                catch (Exception)
#pragma warning restore CS0168 // Variable is declared but never used
                                {
                                    TokenController.getInstance().showError(Translation.t("BIOMETRICS_ERROR_ENCRYPTION"), "CurrentPinPage.OnSubmit");
                                }
                            }
                            else
                            {
                                // Declining on a new store clears the flag and goes straight to
                                // the main menu; accepting leaves navigation to SaveAlrilixPin.
                                SecureStorage.getInstance().SetBiometricsSet(false);
                                TokenController.getInstance().selectMainMenu();
                            }
                        });
                    }
                    else
                    {
                        // No dialog is shown, so the stored flag is reset to false.
                        SetBiometricsSetToFalse();
                    }
                }
#pragma warning disable CS0168 // Variable is declared but never used
                catch (Exception)
#pragma warning restore CS0168 // Variable is declared but never used
                {
                    TokenController.getInstance().showError(Translation.t("BIOMETRICS_ERROR_ENCRYPTION"), "ChoosePinPage.OnSubmit");
                }
            else if (success && !model.CreateNewStorage && isBiometricsSet)
                try
                {
                    IBiometricsHelper biometricsHelper = model.GetBiometricsHelper();
                    if (model.ShowUseBiometricsDialog())
                    {
                        string message, title;
                        switch (biometricsHelper.GetDeviceAuthType())
                        {
                            case (DeviceAuthType.TouchId):
                                message = Translation.t("BIOMETRICS_TOUCHID_USE");
                                title = Translation.t("BIOMETRICS_TOUCHID_ENABLE");
                                break;
                            case (DeviceAuthType.Fingerprint):
                                message = Translation.t("BIOMETRICS_FINGERPRINT_USE");
                                title = Translation.t("BIOMETRICS_FINGERPRINT_ENABLE");
                                break;
                            case (DeviceAuthType.FaceId):
                                message = Translation.t("BIOMETRICS_FACEID_USE");
                                title = Translation.t("BIOMETRICS_FACEID_ENABLE");
                                break;
                            default:
                                message = Translation.t("BIOMETRICS_FINGERPRINT_USE");
                                title = Translation.t("BIOMETRICS_FINGERPRINT_ENABLE");
                                break;
                        }
                        // Declining does nothing here: the flag already went false above, and
                        // doChangePin was called with selectMainMenu true, so navigation has
                        // already been requested.
                        PlatformTools.Get().ShowDialog(title, message, Translation.t("MENU_ENABLE"), Translation.t("MENU_NO"), useBiometricsPin =>
                        {
                            if (useBiometricsPin)
                            {
                                try
                                {
                                    biometricsHelper.SaveAlrilixPin(newPin, true, null);
                                }
#pragma warning disable CS0168 // Variable is declared but never used
                                catch (Exception)
#pragma warning restore CS0168 // Variable is declared but never used
                                {
                                    TokenController.getInstance().showError(Translation.t("BIOMETRICS_ERROR_ENCRYPTION"), "CurrentPinPage.OnSubmit");
                                }
                            }
                        });
                    }
                }
#pragma warning disable CS0168 // Variable is declared but never used
                catch (Exception)
#pragma warning restore CS0168 // Variable is declared but never used
                {
                    TokenController.getInstance().showError(Translation.t("BIOMETRICS_ERROR_ENCRYPTION"), "ChoosePinPage.OnSubmit");
                }
            else if (success && !model.CreateNewStorage)
            {
                SetBiometricsSetToFalse();
            }
        }

        private static void SetBiometricsSetToFalse()
        {
            // if biometrics unavailable on device or never set need reset
            SecureStorage.getInstance().SetBiometricsSet(false);
        }

        /// <summary>
        /// Posts to the main thread and focuses the new-PIN entry only while the app is in the
        /// foreground and the entry is not already focused.
        /// </summary>
        public void SetFocus()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (App.IsInForeground)
                {
                    if (NewPinEntry.IsFocused == false)
                    {
                        NewPinEntry.Focus();
                    }
                }
            });
        }

        protected override bool OnBackButtonPressed() {
            bool handled = true;
            // The lambda runs only on the branch of Back that calls defaultAction, so handled
            // stays true otherwise.
            Back(() => {
                handled = base.OnBackButtonPressed();
            });
            // Back runs base.OnBackButtonPressed only when no new store is being created;
            // otherwise the hardware back press is cancelled and navigation is left to Back.
            return handled;
        }

        void Back(Action defaultAction)
        {
            // While a new store is being created, going back does not pop the page.
            // createNewStorage with two empty PINs and selectMainMenu true restores the previous
            // store and goes on to the main menu (or the selected token), so navigation is left
            // to that call.
            if (model.CreateNewStorage)
            {
                // resume previous storage
                string empty = "";
                TokenController.getInstance().createNewStorage(empty, empty, true);
            }

            else
            {
                // This is the page pop from the on-screen handler or the base back handling from
                // the hardware button.
                defaultAction();
            }
        }
    }
}
