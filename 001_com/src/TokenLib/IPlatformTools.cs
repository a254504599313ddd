/*
 * Declares the services each platform port supplies to the shared token code. These cover UI
 * actions (dialogs, toasts, clipboard, sharing), checks for push support and link opening, network
 * lookup, logging, culture and date formatting, storage and HTTP client creation, biometrics and
 * background task control. PlatformTools holds one implementation, set internally and handed out
 * through Get. CreateStorageProviderSource returns the same interface type as XStorageProvider's
 * static source field.
 */
using System;

namespace TokenLib
{
    public interface IPlatformTools
    {
        bool IsGuiValid();
        void CloseApp();
        void CopyToClipboard(string label, string text);
        void ShareText(string label, string text);
        string GetPlatform();

        string GetPlatformVersion();
        void SetCulture(string newCultureInfo);
        bool SupportsPush_Platform();
        bool? SupportsPush_SystemVersion();
        bool? SupportsPush_ContainsApi();
        string Resolve_OrNull(string hostName);
        bool? CanPing(string hostName);
        void Log(string message);
        string CaptureSystemLog();
        string GetAutoActivationUrlOrNull();
        string GetCurrentOsLanguage();
        string GetFormattedDateTime(long timeInEpoch);
        /// <summary>
        /// Both flags default to false, so a caller that passes only text gets the short-duration
        /// form.
        /// </summary>
        void ShowToast(string text, bool durationLong = false, bool showIniOS = false);
        IStorageProviderSource CreateStorageProviderSource();
        // needed to create lazy instances
        // not the best, but e.g. android port uses an interface only. good thing: this way this part can move to Standard
        // NOTE this __cannot be lazy__ since it is called during initialization !
        Func<com.alrilix.port.HTTPClientInterface> CreateHttpClientFactory();
        IStorageConverter GetStorageConverter();
        IPushConfig GetPushConfig();
        String GetPlatformLicensesName();
        String GetPlatformLicensesText();
        int UncountedSingleClicksInDoubleClick();
        string CheckPushNotificationsAvailableWarning();
        bool SupportsFirebaseDynamicLinks();
        bool SupportsOpenUri_WithoutThisAppHandler();
        void OpenUri_WithoutThisAppHandler(string uri);
        bool SupportsOpenUri_InDefaultBrowser();
        void OpenUri_InDefaultBrowser(string uri);

        /// <summary>
        /// In this overload one callback receives a single bool for the user's choice. The overload
        /// below takes a separate action for each of three buttons.
        /// </summary>
        DialogDismiss ShowDialog(string title, string message, string accept, string cancel, Action<bool> callback);

        DialogDismiss ShowDialog(string title, string message, string accept, string neutral, string cancel, Action callbackPositive, Action callbackNeutral, Action callbackNegative);
        string GetRootPath();
        void RequestCameraPermisions();

        /// <summary>
        /// The returned object is an opaque handle, and the same value must be passed back to
        /// EndBackgroundTask.
        /// </summary>
        object BeginBackgroundTask(string name);
        void EndBackgroundTask(object id);

        void SetTextToClipboard(String text);

        void Vibrate();

        TokenLib.Standard.IBiometricsHelper GetBiometricsHelper();
    }
}
