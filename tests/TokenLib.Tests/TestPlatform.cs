/*
 * Gives the token library a platform and a view for tests, both backed by a real folder under the
 * system temp directory. Start creates that folder and hands a TestPlatformTools instance to
 * XPortInitialization, and the platform's root path and file storage source both point at the same
 * folder. RecordingView keeps the last token list, OTP and validity start, and collects errors,
 * notifications and prompts. It answers prompts from AnswerYes, sending the integer-callback
 * prompt back through the TokenController singleton. Parallel test runs are turned off because
 * every test shares Root and the controller and storage singletons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using com.alrilix.port;
using com.alrilix.tokencontroller;
using com.alrilix.tokenlib;
using com.alrilix.tokenlib.storage;
using TokenLib;
using TokenLib.Standard;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TokenLib.Tests
{
    /// <summary>
    /// The test's platform: a real data folder, no network, no biometrics.
    /// </summary>
    public class TestPlatformTools : IPlatformTools
    {
        /// <summary>
        /// Computed once per process from a new GUID, so each run gets a fresh folder and every
        /// test in that run shares it.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "tokenlib-tests-" + Guid.NewGuid());

        /// <summary>
        /// Tests call this from their constructors; Directory.CreateDirectory does nothing when the
        /// folder already exists, so the folder is in place before the library is initialised with
        /// this platform.
        /// </summary>
        public static void Start()
        {
            Directory.CreateDirectory(Root);
            XPortInitialization.EnsureInitialized(new TestPlatformTools(), false);
        }

        public bool IsGuiValid() => true;
        public void CloseApp() { }
        public void CopyToClipboard(string label, string text) { }
        public void ShareText(string label, string text) { }
        public string GetPlatform() => "test";
        public string GetPlatformVersion() => "1";
        public void SetCulture(string newCultureInfo) { }
        /// <summary>
        /// The three push checks all report false.
        /// </summary>
        public bool SupportsPush_Platform() => false;
        public bool? SupportsPush_SystemVersion() => false;
        public bool? SupportsPush_ContainsApi() => false;
        /// <summary>
        /// Name lookups and pings report failure, matching the network-free setup.
        /// </summary>
        public string Resolve_OrNull(string hostName) => null;
        public bool? CanPing(string hostName) => false;
        public void Log(string message) { }
        public string CaptureSystemLog() => "";
        public string GetAutoActivationUrlOrNull() => null;
        public string GetCurrentOsLanguage() => "en_gb";
        /// <summary>
        /// Timestamps are shown as the raw epoch number, so formatted output never depends on
        /// culture or time zone.
        /// </summary>
        public string GetFormattedDateTime(long timeInEpoch) => timeInEpoch.ToString();
        public void ShowToast(string text, bool durationLong = false, bool showIniOS = false) { }
        /// <summary>
        /// Token data is written as files under Root, and SecureStorage in the tests reads and
        /// deletes it there.
        /// </summary>
        public IStorageProviderSource CreateStorageProviderSource() => new StorageProviderSource_File(Root);
        /// <summary>
        /// The factory itself is returned without error, and the lambda throws
        /// InvalidOperationException only when a client is requested, so any HTTP attempt fails at
        /// that point.
        /// </summary>
        public Func<HTTPClientInterface> CreateHttpClientFactory() => () => throw new InvalidOperationException("no network in tests");
        public IStorageConverter GetStorageConverter() => null;
        public IPushConfig GetPushConfig() => null;
        public string GetPlatformLicensesName() => "";
        public string GetPlatformLicensesText() => "";
        public int UncountedSingleClicksInDoubleClick() => 0;
        public string CheckPushNotificationsAvailableWarning() => null;
        public bool SupportsFirebaseDynamicLinks() => false;
        public bool SupportsOpenUri_WithoutThisAppHandler() => false;
        public void OpenUri_WithoutThisAppHandler(string uri) { }
        public bool SupportsOpenUri_InDefaultBrowser() => false;
        public void OpenUri_InDefaultBrowser(string uri) { }
        /// <summary>
        /// Neither dialog overload invokes its callbacks, and both return a null dismiss handle.
        /// </summary>
        public DialogDismiss ShowDialog(string title, string message, string accept, string cancel, Action<bool> callback) => null;
        public DialogDismiss ShowDialog(string title, string message, string accept, string neutral, string cancel, Action callbackPositive, Action callbackNeutral, Action callbackNegative) => null;
        public string GetRootPath() => Root;
        public void RequestCameraPermisions() { }
        public object BeginBackgroundTask(string name) => null;
        public void EndBackgroundTask(object id) { }
        public void SetTextToClipboard(string text) { }
        public void Vibrate() { }
        public IBiometricsHelper GetBiometricsHelper() => null;
    }

    /// <summary>
    /// The test's view: records what the controller shows and answers prompts as told.
    /// </summary>
    public class RecordingView : TokenViewInterface
    {
        /// <summary>
        /// Entries are kept in the order showError received them, and the tests read them by
        /// position.
        /// </summary>
        public readonly List<string> Errors = new List<string>();
        public readonly List<string> Notifications = new List<string>();
        public readonly List<string> Prompts = new List<string>();
        /// <summary>
        /// Stays null until mainMenu or refreshTokenList runs, then holds the last list the
        /// controller passed.
        /// </summary>
        public List<object> Tokens;
        public string Otp;
        public DateTime? ValidityBegin;
        /// <summary>
        /// Records the unlock command the controller wanted a PIN for, without answering it.
        /// </summary>
        public OnUnlockCommand? AskedPin;
        /// <summary>
        /// Holds the nextCommandType of the most recent showError, which tells where the controller
        /// goes after the error.
        /// </summary>
        public int ErrorCallback;
        /// <summary>The answer to the optional-PIN prompt: true sets up a PIN, false keeps none.</summary>
        public bool AnswerYes;

        public void showAbout(string msg) { }
        public void updateWaitScreenMessage(string message) { }
        public Task waitScreen(string message, string cancelText) => Task.CompletedTask;
        public void getCurrentPin(OnUnlockCommand onUnlockCommand) => AskedPin = onUnlockCommand;
        public void mainMenu(List<object> tokens, bool checkPtaCapability) => Tokens = tokens;
        public void refreshTokenList(List<object> tokens) => Tokens = tokens;
        public void processPushAuth() { }
        public void welcomeScreen() { }
        public void quit() { }
        public void quitWithoutMessage() { }
        public void Lock(bool callUnlock) { }
        public void prepareToLock() { }
        public void showError(string msg, string context, int nextCommandType)
        {
            Errors.Add(msg);
            ErrorCallback = nextCommandType;
        }
        public void settingsMenu() { }
        public void newTokenPrompt(TokenInfo tokenInfo, string userKeyEncoding) { }
        public void showOtp(string otpString, DateTime? validityBegin, DateTime? validityEnd, TokenInfo tokenInfo, bool refreshOnly)
        {
            // Spaces are removed so that a grouped code such as "755 224" compares equal to
            // "755224".
            Otp = otpString.Replace(" ", "");
            ValidityBegin = validityBegin;
        }
        public void choosePin() { }
        public void changePin() { }
        public void showNotification(string message, string title, int nextCommandType) => Notifications.Add(message);
        public void showPrompt(string message, string title, string yesText, int yesCallback, string noText, int noCallback)
        {
            Prompts.Add(message);
            // The callback runs synchronously inside showPrompt, so the controller has already
            // acted on the answer before showPrompt returns.
            TokenController.getInstance().doCallback(AnswerYes ? yesCallback : noCallback);
        }
        /// <summary>
        /// This overload answers at once and does not add the message to Prompts.
        /// </summary>
        public void showPrompt(string message, string title, string yesText, string noText, Action<bool> callback) => callback(AnswerYes);
        public void doFirstRunCallback() { }
        public void getChallenges(TokenInfo tokenInfo, string[] fields) { }
        public void openURL(string address) { }
        public void showConfirmPta(string msg, string keyHandle, bool fromBackground) { }
        public void updateLanguage() { }
        public void showPtaResponseInfo(bool success) { }
        public void updateConfig() { }
        public void closeDialogs() { }
    }
}
