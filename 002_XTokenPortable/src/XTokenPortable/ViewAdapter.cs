/*
 * Implements the token controller's view callbacks on top of Xamarin.Forms pages. The controller
 * calls these methods, and most of them post their work to the main thread, then navigate the
 * given navigation page or the application's main page and push pages such as the wait, PIN, PTA
 * confirmation and about pages. One platform dialog at a time is tracked in currentDialogDismiss:
 * showDialog dismisses it before opening a new one, and page-pushing methods dismiss it first.
 * Dialog answers go back to the controller as numeric callback commands through doCallback.
 */
using com.alrilix.tokencontroller;
using com.alrilix.tokenlib;
using com.alrilix.tokenlib.config;
using com.alrilix.tokenlib.pta;
using com.alrilix.tokenlib.storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TokenLib;
using TokenLib.Standard;
using Xamarin.Forms;

namespace XTokenPortable
{
    /// <summary>
    /// Adapts platform-dependent iOS/Android/etc. GUI to platform-independent GUI.
    /// </summary>
    public class ViewAdapter : TokenViewInterface
    {
        /// <summary>
        /// Static, so it is shared by every ViewAdapter: mainMenu runs updateConfig only on its
        /// first call in the process, after which this stays false.
        /// </summary>
        private static bool askForPushPermission = true;
        private ALRILIXNavigationPage alrilixNavPage;
        /// <summary>
        /// Set before the PIN work is posted to the main thread and cleared at the end of that
        /// work, so getCurrentPin calls arriving in between are ignored.
        /// </summary>
        private bool gettingCurrentPin;
        /// <summary>
        /// Handle for the dialog currently shown. It starts as a handle built over null, so a
        /// handle exists for Dismiss calls before the first dialog; showDialog replaces it with the
        /// handle returned by PlatformTools.
        /// </summary>
        private DialogDismiss currentDialogDismiss = new DialogDismiss(null);

        public ViewAdapter(ALRILIXNavigationPage navPage)
        {
            alrilixNavPage = navPage;
        }

        /// <summary>
        /// Expects msg to have at least three lines. The second needs two or more space-separated
        /// words and the third at least three, or the indexing below throws. The trimmed first line
        /// is copied as is.
        /// </summary>
        public void showAbout(string msg)
        {
            string[] lines = msg.Split('\n');

            StringBuilder sb = new StringBuilder();
            sb.Append(lines[0].Trim());

            // Line break after first line.
            sb.Append("\n");

            // Line two: Software version
            string[] words = lines[1].Split(' ');

            string elementText = Translation.t("VERSION");
            // The translated VERSION text is used as a format string, with the second word of line
            // two as its only argument.
            sb.AppendFormat(elementText, words[1].Trim());

            // Line break after second line.
            sb.Append("\n");

            // Line three: Copyright info
            words = lines[2].Split(' ');


            String year = words[2].Trim();
            StringBuilder restOfLine = new StringBuilder();
            for (int i = 3; i < words.Length; i++)
            {
                restOfLine.Append(words[i]);

                if (i < (words.Length - 1))
                {
                    restOfLine.Append(" ");
                }
            }
            restOfLine.Append("\n");

            elementText = Translation.t("COPYRIGHT_FIRST");
            sb.AppendFormat(elementText, year, restOfLine.ToString());

            // All text built above goes into one view-model field; only creating the page and
            // pushing it runs on the main thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                AboutPageViewModel pageModel = new AboutPageViewModel();
                pageModel.Text_Copyright_First = sb.ToString();
                await alrilixNavPage.Navigation.PushAsync(new AboutPage(pageModel));
            });
        }

        public void updateWaitScreenMessage(String message)
        {
        }

        /// <summary>
        /// Unlike most methods here, it is not posted to the main thread. It closes any tracked
        /// dialog, returns to the root page and pushes a wait page whose cancel button calls
        /// cancelWaitScreen on the controller.
        /// </summary>
        public async Task waitScreen(string message, string cancelText)
        {
            currentDialogDismiss.Dismiss();

            WaitPageViewModel model = new WaitPageViewModel();
            model.Message = message;
            model.Title = Translation.t("MENU_GET_TOKENS");
            model.Cancel = cancelText;

            await alrilixNavPage.GoToRoot(false);

            await alrilixNavPage.Navigation.PushAsync(new WaitPage(model));
        }

        public void getCurrentPin(OnUnlockCommand onUnlockCommand)
        {
            if (!gettingCurrentPin)
            {
                gettingCurrentPin = true;

                Device.BeginInvokeOnMainThread(async () =>
                {
                    currentDialogDismiss.Dismiss();

                    // If a current-PIN page is already on top, it only gets focus and no second
                    // copy is pushed. A new page is pushed only while the platform reports a valid
                    // GUI.
                    CurrentPinPage pinPage = this.alrilixNavPage.CurrentPage as CurrentPinPage;

                    if (pinPage == null)
                    {
                        IPlatformTools platformTools = PlatformTools.Get();
                        if (platformTools.IsGuiValid())
                        {
                            pinPage = new CurrentPinPage(new CurrentPinPageViewModel(onUnlockCommand));

                            if (platformTools.GetPlatform() == "xandroid")
                            {
                                await Task.Delay(10);
                            }

                            await alrilixNavPage.Navigation.PushAsync(pinPage, false);
                        }
                    }
                    else
                    {
                        pinPage.SetFocus();
                    }

                    // Reached on every path through the posted work, including when no page was
                    // pushed because the GUI was invalid.
                    gettingCurrentPin = false;
                });
            }
        }

        /// <summary>
        /// Order of steps: return to root, rebuild the home page's view model from tokens and
        /// refresh it, show the main menu, then store push data, update the push configuration once
        /// per process and, if asked, show a push warning.
        /// </summary>
        public void mainMenu(List<object> tokens, bool checkPtaCapability)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // The navigation page is read from the application's main page. The menu is
                // skipped quietly when that page or its home page is missing.
                ALRILIXNavigationPage mainNavPage = Xamarin.Forms.Application.Current.MainPage as ALRILIXNavigationPage;

                if (mainNavPage == null)
                {
                    // No main page to return to
                    return;
                }

                await mainNavPage.GoToRoot(true);

                HomePage homePage = mainNavPage.GetHomePage();

                if (homePage == null)
                {
                    // No main page to return to
                    return;
                }

                homePage.SetViewModel(new HomePageViewModel(tokens));
                homePage.Refresh();

                await mainNavPage.ShowMainMenu(true);

                // Store device information with server for push if customer use push notifications.
                App.StorePushData();

                // Try update push notification configuration data for ALRILIX and other pendings.
                if (askForPushPermission)
                {
                    this.updateConfig();
                    // Cleared after the call, so later mainMenu calls skip updateConfig even if
                    // that call did nothing because the controller was not yet activated.
                    askForPushPermission = false;
                }

                if (checkPtaCapability)
                {
                    string pushWarning = PlatformTools.Get().CheckPushNotificationsAvailableWarning();

                    // A null or empty warning means no dialog; otherwise OK on the warning runs
                    // CALLBACK_NOTHING.
                    if (!String.IsNullOrEmpty(pushWarning))
                        showSimpleOkDialog(Translation.t("TITLE_WARNING"), pushWarning, TokenController.CALLBACK_NOTHING);
                }
            });
        }

        /// <summary>
        /// Performs the same home-page update as mainMenu, but does not go to the root page, show
        /// the menu or touch push settings. It does nothing when there is no navigation main page
        /// or home page.
        /// </summary>
        public void refreshTokenList(List<object> tokens)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                ALRILIXNavigationPage mainNavPage = Xamarin.Forms.Application.Current.MainPage as ALRILIXNavigationPage;

                if (mainNavPage == null)
                {
                    // No main page to return to
                    return;
                }

                HomePage homePage = mainNavPage.GetHomePage();

                if (homePage == null)
                {
                    // No main page to return to
                    return;
                }

                homePage.SetViewModel(new HomePageViewModel(tokens));
                homePage.Refresh();
            });
        }

        /// <summary>
        /// Reads the pending push challenge from the controller. If its token is still in secure
        /// storage, the tracked dialog is closed and a confirmation page is pushed over the root
        /// page. Otherwise the pending push data is cleared and the deleted-token dialog is shown.
        /// </summary>
        public void processPushAuth()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                PtaChallengeData ptaChallenge = TokenController.getInstance().getPushAuthData();

                if (SecureStorage.getInstance().tokenExists(ptaChallenge.tokenID))
                {
                    currentDialogDismiss.Dismiss();

                    ConfirmPtaPage confirmPage = new ConfirmPtaPage(new ConfirmPtaViewModel(), ptaChallenge);
                    // Here the application's main page is used, not the page passed to the
                    // constructor.
                    ALRILIXNavigationPage mainNavPage = Xamarin.Forms.Application.Current.MainPage as ALRILIXNavigationPage;

                    await mainNavPage.GoToRoot(false);

                    await mainNavPage.Navigation.PushAsync(confirmPage);
                }
                else
                {
                    TokenController.getInstance().setPushAuthData(null, null, false);

                    showDeletedTokenMessage();
                }
            });
        }

        public void welcomeScreen()
        {
        }

        public void quit()
        {
            // After OK the app closes without a further message, the same command used for a
            // deleted token when the app is set to close after a push.
            showSimpleOkDialog(Translation.t("ERROR_CANT_CONTINUE"), Translation.t("ERROR_CONTACT_SUPPORT"), TokenController.CALLBACK_QUIT_WITHOUT_MESSAGE);
        }

        /// <summary>
        /// Closes the app directly through PlatformTools, with no dialog.
        /// </summary>
        public void quitWithoutMessage()
        {
            PlatformTools.Get().CloseApp();
        }

        /// <summary>
        /// prepareToLock performs only the OTP hiding done here, and it does so without posting to
        /// the main thread.
        /// </summary>
        public void Lock(bool callUnlock = true)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // The OTP is hidden before navigating. CALLBACK_UNLOCK still runs when the GUI is
                // invalid and no navigation happened, as long as callUnlock is true.
                alrilixNavPage.GetHomePage().HideOTP();

                if (PlatformTools.Get().IsGuiValid())
                {
                    await alrilixNavPage.GoToRoot(false);
                }

                if (callUnlock)
                {
                    TokenController.getInstance().doCallback(TokenController.CALLBACK_UNLOCK);
                }
            });
        }

        /// <summary>
        /// Logs the message and context, then shows an OK dialog. After OK, the controller runs
        /// nextCommandType.
        /// </summary>
        public void showError(String msg, String context, int nextCommandType)
        {
            Logger.Log("showError, " + msg + ", " + context);
            showSimpleOkDialog(Translation.t("TITLE_ERROR"), msg, nextCommandType);
        }

        /// <summary>
        /// The settings page opens only while secure storage is unlocked; otherwise the call does
        /// nothing.
        /// </summary>
        public void settingsMenu()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (!SecureStorage.getInstance().isLocked())
                {
                    await alrilixNavPage.ShowSettings();
                }
            });
        }

        public void newTokenPrompt(TokenInfo tokenInfo, String userKeyEncoding)
        {
        }

        /// <summary>
        /// Returns to the root page first, then hands the OTP, its validity window and the token id
        /// to the home page. If the home page is missing, the OTP is dropped.
        /// </summary>
        public void showOtp(String otpString, DateTime? validityBegin, DateTime? validityEnd, TokenInfo tokenInfo, bool refreshOnly)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await alrilixNavPage.GoToRoot(true);

                HomePage homePage = alrilixNavPage.GetHomePage();

                if (homePage != null)
                {
                    homePage.ShowOtpCallback(otpString, validityBegin, validityEnd, tokenInfo.getTokenId(), refreshOnly);
                }
            });
        }

        /**
         * Called when a new PIN is needed.
         */
        public void choosePin()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // A new page is pushed only when GoToRootOrPage<ChoosePinPage> returns null. The
                // new page is set to create new storage and to state that no PIN exists yet.
                if (await alrilixNavPage.GoToRootOrPage<ChoosePinPage>(true) == null)
                {
                    ChoosePinPageViewModel pageModel = new ChoosePinPageViewModel();
                    pageModel.CreateNewStorage = true;
                    pageModel.CurrentlyHasPin = false;

                    await alrilixNavPage.Navigation.PushAsync(new ChoosePinPage(pageModel));
                }
            });
        }

        /**
         * Called when a PIN is being changed. The user will be prompted to confirm the
         * current PIN and enter a new PIN.
         */
        public void changePin()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Nothing happens while storage is locked.
                if (SecureStorage.getInstance().isLocked())
                {
                    return;
                }

                CurrentPinPage currPinPage = alrilixNavPage.CurrentPage as CurrentPinPage;

                if (currPinPage != null)
                {
                    // A current-PIN page on top is handed for removal before CurrentPage is
                    // checked for a choose-PIN page.
                    alrilixNavPage.RemovePageWhenNotInFront(currPinPage);
                }

                ChoosePinPage pinPage = alrilixNavPage.CurrentPage as ChoosePinPage;

                if (pinPage == null)
                {
                    ChoosePinPageViewModel pageModel = new ChoosePinPageViewModel();
                    pageModel.CreateNewStorage = false;
                    // Here CurrentlyHasPin follows the storage's PIN-required setting, whereas
                    // choosePin always sets it to false.
                    pageModel.CurrentlyHasPin = SecureStorage.getInstance().getPinRequired();

                    await alrilixNavPage.Navigation.PushAsync(new ChoosePinPage(pageModel));
                }
                else
                {
                    pinPage.SetFocus();
                }
            });
        }

        public void showNotification(String message, String title, int nextCommandType)
        {
            showSimpleOkDialog(title, message, nextCommandType);
        }

        /// <summary>
        /// Maps the answer to one of two controller commands. Yes runs yesCallback; no, or a dialog
        /// that could not be shown, runs noCallback.
        /// </summary>
        public void showPrompt(String message, String title, String yesText, int yesCallback, String noText, int noCallback)
        {
            showDialog(title, message, yesText, noText, delegate (bool answer)
            {
                TokenController.getInstance().doCallback(answer ? yesCallback : noCallback);
            });
        }

        /// <summary>
        /// Unlike the overload above, the answer goes straight to the caller's delegate instead of
        /// to the controller.
        /// </summary>
        public void showPrompt(String message, String title, String yesText, String noText, Action<bool> callback)
        {
            showDialog(title, message, yesText, noText, callback);
        }

        public void doFirstRunCallback()
        {
        }

        public void getChallenges(TokenInfo tokenInfo, String[] fields)
        {
        }

        /// <summary>
        /// Errors from building the Uri or opening it are caught on the main thread. The user gets
        /// an error dialog that continues with CALLBACK_NOTHING, and the exception is logged.
        /// </summary>
        public void openURL(String address)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    Device.OpenUri(new Uri(address));
                }
                catch (Exception e)
                {
                    showError(Translation.t("ERROR_OPENING_URL_LINK"), "openURL", TokenController.CALLBACK_NOTHING);
                    Logger.Log("error, Cannot open the default browser, " + e);
                }
            });
        }

        /// <summary>
        /// Parses the challenge from msg and keyHandle. On success, the tracked dialog is closed
        /// and a confirmation page is pushed over the root page. On failure, the deleted-token
        /// dialog appears only for a background challenge whose token is not in storage; in every
        /// other case nothing is shown.
        /// </summary>
        public virtual void showConfirmPta(String msg, String keyHandle, bool fromBackground)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                PtaChallengeData ptaChallengeData = new PtaChallengeData();

                if (ptaChallengeData.load(msg, keyHandle, false, null))
                {
                    currentDialogDismiss.Dismiss();

                    ConfirmPtaPage confirmPage = new ConfirmPtaPage(new ConfirmPtaViewModel(), ptaChallengeData);

                    await alrilixNavPage.GoToRoot(false);
                    await alrilixNavPage.Navigation.PushAsync(confirmPage);
                }
                else if (fromBackground && !SecureStorage.getInstance().tokenExists(ptaChallengeData.tokenID))
                {
                    showDeletedTokenMessage();
                }
            });
        }

        /// <summary>
        /// Runs on the caller's thread. The right-to-left flag is set before strings are reloaded
        /// and the navigation page is updated.
        /// </summary>
        public void updateLanguage()
        {
            ThemeHelper.getInstance().RTL = Translation.IsRtlLanguage();
            GUITranslator.GetInstance().ReloadStrings();
            alrilixNavPage.UpdateLanguage();
        }

        /// <summary>
        /// The toast's second argument is true only for the failure message. Afterwards FinishPush
        /// runs when the current application is an App; for any other application the
        /// null-conditional call does nothing.
        /// </summary>
        public void showPtaResponseInfo(bool success)
        {
            if (success)
            {
                PlatformTools.Get().ShowToast(Translation.t("PTA_RESPONSE_SENT"), false, false);
            }
            else
            {
                PlatformTools.Get().ShowToast(Translation.t("PTA_SENDING_FAILED"), true, false);
            }

            (Xamarin.Forms.Application.Current as App)?.FinishPush();
        }


        /**
         * @brief Update Configuartion data for ALRILIX push server and other push pendings. If customer use push notifications
         * we need update device token - FCM/APN - to server.
         */
        public void updateConfig()
        {
            // Only an activated controller updates the push configuration; otherwise the call does
            // nothing.
            if (TokenController.getInstance().isActivated())
            {
                PlatformTools.Get().GetPushConfig().Update();
            }
        }

        /// <summary>
        /// Closes whatever dialog showDialog last opened.
        /// </summary>
        public void closeDialogs()
        {
            currentDialogDismiss.Dismiss();
        }

        public void prepareToLock()
        {
            alrilixNavPage.GetHomePage().HideOTP();
        }

        /// <summary>
        /// The answer is ignored: after OK, or when no dialog could be shown, the controller runs
        /// nextCommandType.
        /// </summary>
        void showSimpleOkDialog(String title, String message, int nextCommandType)
        {
            showDialog(title, message, Translation.t("MENU_OK"), null, delegate (bool answer)
            {
                TokenController.getInstance().doCallback(nextCommandType);
            });
        }

        /// <summary>
        /// Posts to the main thread, closes the previously tracked dialog and stores the handle of
        /// the new one, so later dismiss calls reach the dialog now on screen. showSimpleOkDialog
        /// passes a null cancel text here.
        /// </summary>
        void showDialog(String title, String message, String accept, String cancel, Action<bool> callback)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                currentDialogDismiss.Dismiss();

                try
                {
                    currentDialogDismiss = PlatformTools.Get().ShowDialog(title, message, accept, cancel, delegate (bool answer)
                    {
                        callback(answer);
                    });
                }
                catch (Exception)
                {
                    // No dialog could be shown: go on as if it was closed, so the flow is not stuck.
                    callback(false);
                }
            });
        }

        /// <summary>
        /// closeAppAfterPush is read only when the current application is an App, because the
        /// &amp;&amp; short-circuits.
        /// </summary>
        void showDeletedTokenMessage()
        {
            // After OK the app closes as after quit when it is to close after a push; otherwise the
            // main menu follows.
            bool closeApp = Xamarin.Forms.Application.Current is App &&
                    App.closeAppAfterPush == true;

            showSimpleOkDialog(Translation.t("TITLE_INVALID_TOKEN"), Translation.t("ERROR_TOKEN_NOT_FOUND"),
                    closeApp == true ? TokenController.CALLBACK_QUIT_WITHOUT_MESSAGE : TokenController.CALLBACK_MAIN_MENU);
        }
    }
}
