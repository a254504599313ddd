/*
 * Shows a PIN entry page that verifies the user's PIN and then runs the action named by the view
 * model's OnUnlockCommand: main menu, adding or removing a token, changing or removing the PIN, or
 * setting up biometrics. When the page appears, it either starts a biometric prompt on a
 * background task or focuses the entry for manual typing. A successful biometric result fills the
 * entry and submits it exactly like typed input. The flags IsShown, ShowingBiometricsDialog,
 * BiometricsError and FireOnAppearing are shared by the appearing and disappearing handlers, the
 * biometric routine and SetFocus. The static CallOn…IfCurrentPage helpers let outside code replay
 * appearing or disappearing when this page is on top of the navigation stack.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using TokenLib;
using TokenLib.Standard;
using com.alrilix.tokencontroller;
using com.alrilix.tokenlib.config;
using com.alrilix.tokenlib.storage;
using System.Text;

namespace XTokenPortable
{
    public partial class CurrentPinPage : KeyboardResizingAwareContentPage
    {
        /// <summary>
        /// View model and binding context, which holds the unlock command, the ExtraInfo text and
        /// the biometric status checks used throughout the page.
        /// </summary>
        private CurrentPinPageViewModel model;
        /// <summary>
        /// Set true in OnAppearing and false in OnDisappearing; SetFocus only focuses the entry
        /// while it is true.
        /// </summary>
        public bool IsShown;
        /// <summary>
        /// True while the biometric prompt is awaited; it blocks a second prompt in
        /// GetPinWithBiometrics and blocks keyboard focus in SetFocus.
        /// </summary>
        public bool ShowingBiometricsDialog;
        /// <summary>
        /// Latched when the biometric call throws; nothing here resets it, so this page instance
        /// never starts another prompt after that.
        /// </summary>
        public bool BiometricsError;
        /// <summary>
        /// Read by OnAppearingInternal to choose between replaying OnAppearing and only restoring
        /// focus; OnDisappearingInternal sets it back to true.
        /// </summary>
        public bool FireOnAppearing;

        public CurrentPinPage(CurrentPinPageViewModel vm)
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
            // The back button is shown only when the view model allows going back, which matches
            // the branch taken in OnBackButtonPressed.
            NavigationPage.SetHasBackButton(this, vm.CanGoBack);

            model = vm;
            BindingContext = model;

            // Completing the entry runs the same submit path that a successful biometric read
            // uses.
            CurrentPinEntry.Completed += (s, e) => OnSubmit(s, e);

            // When biometrics are set, focus is held back so the keyboard does not open under the
            // prompt that OnAppearing may start.
            if (!model.IsBiometricsSet())
                SetFocus();
        }

        /// <summary>
        /// Called through Task.Run from OnAppearing, so it runs off the UI thread and sends UI work
        /// through BeginInvokeOnMainThread; because it is async void, its exceptions are handled by
        /// its own catch.
        /// </summary>
        private async void GetPinWithBiometrics()
        {
            try
            {
                // Stops a second prompt if appearing fires again while one is open, and stops any
                // retry after a thrown error.
                if (ShowingBiometricsDialog || BiometricsError)
                    return;
                // Marks that the next OnAppearingInternal should replay the appearing logic.
                // The Fallback, AuthFailed and BiometryLocked outcomes clear it so the user
                // stays on manual PIN entry.
                FireOnAppearing = true;
                ShowingBiometricsDialog = true;
                // Removes focus so the soft keyboard does not sit over the system prompt.
                Device.BeginInvokeOnMainThread(() => CurrentPinEntry.Unfocus());
                var result = await TokenLib.Standard.PlatformTools.Get().GetBiometricsHelper().GetAlrilixPin();
                // Cleared before the result is handled, otherwise the SetFocus calls below would
                // be refused.
                ShowingBiometricsDialog = false;
                switch (result.Result)
                {
                    // The PIN is placed in the entry and submitted on the main thread, because
                    // OnSubmit reads and clears the entry's text.
                    case BiometricsResults.Success: // OK
                        Device.BeginInvokeOnMainThread(() => { 
                            CurrentPinEntry.Text = result.Pin;
                            OnSubmit(null, null);
                        });
                        break;
                    // Error and Cancel leave FireOnAppearing true, so returning to the foreground
                    // prompts again.
                    case BiometricsResults.Error:
                    case BiometricsResults.Cancel:
                        SetFocus();
                        break;
                    case BiometricsResults.Fallback: // fallback on pin
                        FireOnAppearing = false;
                        SetFocus();
                        break;
                    case BiometricsResults.AuthFailed: // too many attempts
                        FireOnAppearing = false;
                        TokenController.getInstance().showNotification(
                            Translation.t("BIOMETRICS_AUTH_FAILED_DETAIL"),
                            Translation.t("BIOMETRICS_AUTH_FAILED"),
                            TokenController.CALLBACK_NOTHING);
                        // Keeps the notification visible for 1.5 seconds before the entry takes
                        // focus.
                        await Task.Delay(1500);
                        SetFocus();
                        break;
                    case BiometricsResults.BiometryLocked: // Touch ID locked past tries - pin is still valid
                        FireOnAppearing = false;
                        SetFocus();
                        model.ExtraInfo = Translation.t("BIOMETRICS_TOO_MANY_ATTEMPTS");
                        break;
                    // Any other result only reports a decryption error and does not restore focus.
                    default:
                        TokenController.getInstance().showError(Translation.t("BIOMETRICS_ERROR_DECRYPTION"), "GetPinWithBiometrics");
                        break;
                }                
            }
            catch (Exception ex)
            {
                // The error latch sends later appearances straight to manual PIN entry.
                ShowingBiometricsDialog = false;
                BiometricsError = true;
                TokenController.getInstance().showError(Translation.t("BIOMETRICS_ERROR_DECRYPTION"), "GetPinWithBiometrics");
            }
        }

        public void SetFocus()
        {
            // Blocks the calling thread for 100 ms before queueing the focus; the checks then run
            // on the main thread, so state changes made during the pause are seen.
            System.Threading.Thread.Sleep(100);
            Device.BeginInvokeOnMainThread(() =>
            {
                // Focuses only when the app is in the foreground, the page is shown, the entry is
                // not already focused and no biometric prompt is open.
                if (App.IsInForeground && !CurrentPinEntry.IsFocused && IsShown && !ShowingBiometricsDialog)
                    CurrentPinEntry.Focus();
            });
        }

        public void TextChanged(object sender, EventArgs args)
        {
            // The sender is cast to Entry; PinEntered is true only when the entry holds at least
            // one character.
            model.PinEntered = !string.IsNullOrEmpty((sender as Entry).Text);
        }

        /// <summary>
        /// A blank PIN is ignored, so pressing return on an empty entry does nothing; any unlisted
        /// command falls back to SelectMainMenu.
        /// </summary>
        private void OnSubmit(object sender, EventArgs e)
        {
            var pin = CurrentPinEntry.Text;
            if (string.IsNullOrEmpty(pin))
                return;
            // The entry is cleared before dispatch, so it is empty whether or not verification
            // succeeds.
            CurrentPinEntry.Text = "";
            switch (model.OnUnlockCommand)
            {
                case OnUnlockCommand.SelectMainMenu:
                    SelectMainMenu(pin);
                    break;
                case OnUnlockCommand.ShowBiometricsWelcomeScreen:
                    ShowBiometricsWelcomeScreen(pin);
                    break;
                case OnUnlockCommand.SavePinWithBiometrics:
                    SavePinWithBiometrics(pin);
                    break;
                case OnUnlockCommand.SetBiometricsSetToFalse:
                    SetBiometricsSetToFalse(pin);
                    break;
                case OnUnlockCommand.SelectChangePin:
                    SelectChangePin(pin);
                    break;
                case OnUnlockCommand.RemovePin:
                    RemovePin(pin);
                    break;
                case OnUnlockCommand.AddToken:
                    AddToken(pin);
                    break;
                case OnUnlockCommand.RemoveToken:
                    RemoveToken(pin);
                    break;
                default:
                    SelectMainMenu(pin);
                    break;
            }
        }

        /// <summary>
        /// Each action below runs only after verifyPin accepts the PIN. SelectMainMenu and AddToken
        /// pass true as its second argument, and the other actions pass false.
        /// </summary>
        private void RemoveToken(string pin)
        {
            if (TokenController.getInstance().verifyPin(pin ?? "", false))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Returns silently when the main page is not an ALRILIXNavigationPage or when
                    // it has no home page (`is { }` is a non-null test).
                    if (!(Application.Current.MainPage is ALRILIXNavigationPage navigationPage))
                       return;
                    if (!(navigationPage.GetHomePage() is { } homePage))
                        return;
                    homePage.RemoveToken();
                });
            }
        }

        private void AddToken(string pin)
        {
            if (TokenController.getInstance().verifyPin(pin ?? "", true))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // After verification, camera permission is requested from the platform on the
                    // main thread.
                    DependencyService.Get<IPlatformTools>().RequestCameraPermisions();
                });
            }
        }

        private void SelectChangePin(string pin)
        {
            if (TokenController.getInstance().verifyPin(pin ?? "", false))
            {
                // selectChangePin is skipped when this page's navigation stack is empty.
                if (Navigation.NavigationStack.Count == 0)
                    return;
                TokenController.getInstance().selectChangePin();
            }
        }

        private void RemovePin(string pin)
        {
            if (TokenController.getInstance().verifyPin(pin ?? "", false))
            {
                TokenController.getInstance().doChangePin("", "", true);
                // The biometric flag is turned off only when TryGetBiometricsSet reports it as on.
                if (SecureStorage.getInstance().TryGetBiometricsSet())
                    SecureStorage.getInstance().SetBiometricsSet(false);
            }
        }

        /// <summary>
        /// Static because it uses only singletons and no page state.
        /// </summary>
        private static void SetBiometricsSetToFalse(string pin)
        {
            if (TokenController.getInstance().verifyPin(pin ?? "", false))
            {
                SecureStorage.getInstance().SetBiometricsSet(false);
                TokenController.getInstance().selectSettingsMenu();
            }
        }

        private void SavePinWithBiometrics(string pin)
        {
            if (TokenController.getInstance().verifyPin(pin ?? "", false))
            {
                try
                {
                    // `pin?.Length > 0` is false for null and for empty; OnSubmit already rejects
                    // empty input before reaching this point.
                    if (pin?.Length > 0)
                    {
                        var helper = model.GetBiometricsHelper();
                        // If the helper invokes the callback, it turns off the biometric flag and
                        // deletes the key; this call passes false as the second argument, while
                        // the welcome screen passes true.
                        helper.SaveAlrilixPin(pin, false, () => 
                        { 
                            SecureStorage.getInstance().SetBiometricsSet(false);
                            helper.DeleteKey();
                        });
                    }
                }
                catch (Exception ex)
                {
                    TokenController.getInstance().showError(Translation.t("BIOMETRICS_ERROR_ENCRYPTION"), "ChoosePinPage.OnSubmit");
                }
            }
        }

        /// <summary>
        /// Builds the title and message from the device's auth type, with anything other than
        /// TouchId or FaceId treated as fingerprint. If the model reports errors, biometrics are
        /// disabled and a notification that returns to the main menu is shown; otherwise an
        /// Enable/No dialog is offered.
        /// </summary>
        private void ShowBiometricsWelcomeScreen(string pin)
        {
            if (TokenController.getInstance().verifyPin(pin ?? "", false))
            {
                IPlatformTools platformTools = TokenLib.Standard.PlatformTools.Get();
                var helper = TokenLib.Standard.PlatformTools.Get().GetBiometricsHelper();
                string title;
                bool hasError = model.HasErrors();
                StringBuilder sb = new StringBuilder();
                switch (helper.GetDeviceAuthType())
                {
                    case DeviceAuthType.TouchId:
                        title = Translation.t("BIOMETRICS_TOUCHID_TITLE");
                        sb.AppendLine(Translation.t("BIOMETRICS_TOUCHID_USE_MESSAGE"));
                        if (hasError)
                        {
                            // AppendLine(Environment.NewLine) writes two line breaks, which leaves
                            // a blank line between the use message and the problem text.
                            sb.AppendLine(Environment.NewLine);
                            sb.AppendLine(Translation.t("BIOMETRICS_TOUCHID_USE_PROBLEM"));
                        }
                        else
                            sb.AppendLine(Translation.t("BIOMETRICS_TOUCHID_ENABLE"));
                        break;
                    case DeviceAuthType.FaceId:
                        title = Translation.t("BIOMETRICS_FACEID_TITLE");
                        sb.AppendLine(Translation.t("BIOMETRICS_FACEID_USE_MESSAGE"));
                        if (hasError)
                        {
                            sb.AppendLine(Environment.NewLine);
                            sb.AppendLine(Translation.t("BIOMETRICS_USING_DENIED_TOKENS"));
                        }
                        else
                            sb.AppendLine(Translation.t("BIOMETRICS_FACEID_ENABLE"));
                        break;
                    default:
                        title = Translation.t("BIOMETRICS_FINGERPRINT_TITLE");
                        sb.AppendLine(Translation.t("BIOMETRICS_FINGERPRINT_USE_MESSAGE"));
                        if (hasError)
                        {
                            sb.AppendLine(Environment.NewLine);
                            sb.AppendLine(Translation.t("BIOMETRICS_FINGERPRINT_USE_PROBLEM"));
                        }
                        else
                            sb.AppendLine(Translation.t("BIOMETRICS_FINGERPRINT_ENABLE"));
                        break;
                }
                // The error path returns here, so the enable dialog below is never shown when
                // HasErrors is true.
                if (hasError)
                {
                    SecureStorage.getInstance().SetBiometricsSet(false);
                    TokenController.getInstance().showNotification(sb.ToString(), title, TokenController.CALLBACK_MAIN_MENU);
                    return;
                }
                // Choosing Enable stores the PIN for biometric use; choosing No turns the flag off
                // and opens the main menu.
                platformTools.ShowDialog(title, sb.ToString(), Translation.t("MENU_ENABLE"), Translation.t("MENU_NO"), (answer) =>
                {
                    if (answer)
                    {
                        // This catch only sees exceptions thrown synchronously by SaveAlrilixPin,
                        // not failures reported later through its callback.
                        try
                        {
                            helper.SaveAlrilixPin(pin, true, () =>
                            {
                                SecureStorage.getInstance().SetBiometricsSet(false);
                                helper.DeleteKey();
                            });
                        }
                        catch (Exception ex)
                        {
                            TokenController.getInstance().showError(Translation.t("BIOMETRICS_ERROR_ENCRYPTION"), "CurrentPinPage.OnSubmit");
                        }
                    }
                    else
                    {
                        SecureStorage.getInstance().SetBiometricsSet(false);
                        TokenController.getInstance().selectMainMenu();
                    }
                });
            }
        }

        /// <summary>
        /// After a good PIN, the biometric key is deleted only when biometric hardware exists, the
        /// model reports errors and the flag is set. The method itself makes no navigation call.
        /// </summary>
        private void SelectMainMenu(string pin)
        {
            if (TokenController.getInstance().verifyPin(pin ?? "", true))
            {
                if (model.BiometricHardwareDetected && model.HasErrors() && SecureStorage.getInstance().TryGetBiometricsSet())
                {
                    try
                    {
                        TokenLib.Standard.PlatformTools.Get().GetBiometricsHelper().DeleteKey();
                    }
                    catch (Exception ex)
                    {
                        TokenController.getInstance().showError(Translation.t("BIOMETRICS_ERROR_ENCRYPTION"), "CurrentPinPage.OnSubmit");
                    }
                }
            }            
        }

        /// <summary>
        /// OnDisappearing resets the command to SelectMainMenu, so this must be called again for
        /// each showing that needs a different action.
        /// </summary>
        public void SetOnUnlockCommand(OnUnlockCommand onUnlockCommand)
        {
            model.OnUnlockCommand = onUnlockCommand;
        }


        /// <summary>
        /// Always returns true, so the platform never handles back itself; the page either pops or
        /// closes the app when going back is not allowed.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (model.CanGoBack)
            {
                // PopAsync is not awaited, so the method returns before the pop animation
                // finishes.
                Navigation.PopAsync(true);
                return true;
            }
            else
            {
                DependencyService.Get<IPlatformTools>().CloseApp();
                return true;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Clears any message from a previous visit; the else branch may set a new one.
            model.ExtraInfo = "";
            IsShown = true;
            if (model.CanShowBiometricsDialog() && !BiometricsError)
            {
                 // Started off the UI thread; GetPinWithBiometrics handles its own errors.
                 Task.Run(() => { GetPinWithBiometrics(); });
            }
            else
            {
                // Shows a notice when biometrics are configured but not allowed and the current
                // command would otherwise use them.
                if (model.IsBiometricsSet() && !model.IsBiometricsAllowed && model.CanShowBiometricsByCommand())
                    model.ExtraInfo = Translation.t("BIOMETRICS_USING_DENIED");
                 SetFocus();
            }
        }

        /// <summary>
        /// Meant to be called when the app returns to the foreground. It replays the page's
        /// appearing logic, or just restores focus when biometrics fell back to the PIN.
        /// </summary>
        public void OnAppearingInternal()
        {
            // OnAppearing is replayed on the main thread because it changes bound state and focus.
            if (FireOnAppearing)
                Device.BeginInvokeOnMainThread(() => OnAppearing());
            else
                SetFocus();
        }

        public void OnDisappearingInternal()
        {
            // Setting the flag before disappearing makes the next foreground return replay
            // OnAppearing, even if a fallback had cleared it.
            FireOnAppearing = true;
            OnDisappearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            IsShown = false;
            // Resets to the default action so the next showing goes to the main menu unless a new
            // command is set.
            model.OnUnlockCommand = OnUnlockCommand.SelectMainMenu;
            model.ExtraInfo = "";
        }

        void Back(object sender, EventArgs e)
        {
            // Uses the same logic as the hardware back button.
            OnBackButtonPressed();
        }

        public static void CallOnAppearingIfCurrentPage()
        {
            if (GetCurrentPage() is CurrentPinPage currentPage)
                currentPage.OnAppearingInternal();
        }

        public static void CallOnDisappearingIfCurrentPage()
        {
            if (GetCurrentPage() is CurrentPinPage currentPage)
                currentPage.OnDisappearingInternal();
        }

        /// <summary>
        /// Returns the top page of the main page's navigation stack, or null when the stack is
        /// empty; a null result fails both `is CurrentPinPage` tests, so the static helpers do
        /// nothing in that case.
        /// </summary>
        private static Page GetCurrentPage()
        {
            Page page = null;
            if (Application.Current.MainPage.Navigation.NavigationStack.Count > 0)
            {
                int index = Application.Current.MainPage.Navigation.NavigationStack.Count - 1;
                page = Application.Current.MainPage.Navigation.NavigationStack[index];
            }
            return page;
        }
    }
}
