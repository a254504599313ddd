using System.Collections.Generic;
using System.Threading.Tasks;
using com.alrilix.tokenlib;

namespace com.alrilix.tokencontroller
{
    /// <summary>
    /// Implementing classes offer the user interface for the application
    /// </summary>
    public interface TokenViewInterface
    {
        void showAbout(string msg);
        void updateWaitScreenMessage(string message);

        /// <summary>
        /// Returning Task that represents Class AsyncResult to be awaited by TokenController caller
        /// </summary>
        Task waitScreen(string message, string cancelText);
        /// <summary>
        /// The OnUnlockCommand passed here tells the view which action follows the PIN entry.
        /// </summary>
        void getCurrentPin(OnUnlockCommand onUnlockCommand);
        void mainMenu(List<object> tokens, bool checkPtaCapability);
        void refreshTokenList(List<object> tokens);
        void processPushAuth();
        void welcomeScreen();
        void quit();
        void quitWithoutMessage();
        void Lock(bool callUnlock);
        void prepareToLock();
        void showError(string msg, string context, int nextCommandType);
        void settingsMenu();
        void newTokenPrompt(TokenInfo tokenInfo, string userKeyEncoding);
        /// <summary>
        /// Validity bounds are nullable, so an OTP may come with no window.
        /// </summary>
        void showOtp(string otpString, System.DateTime? validityBegin, System.DateTime? validityEnd, TokenInfo tokenInfo, bool refreshOnly);
        void choosePin();
        void changePin();
        void showNotification(string message, string title, int nextCommandType);
        /// <summary>
        /// This overload identifies each answer with an int callback id. The overload below
        /// delivers a bool to a delegate instead.
        /// </summary>
        void showPrompt(string message, string title, string yesText, int yesCallback, string noText, int noCallback);
        /// <summary>
        /// Shows a Yes/No prompt question to the user, and calls the provided callback with a boolean answer.
        /// </summary>
        void showPrompt(string message, string title, string yesText, string noText, System.Action<bool> callback); 
        void doFirstRunCallback();
        void getChallenges(TokenInfo tokenInfo, string[] fields);
        void openURL(string address);
        /// <summary>
        /// fromBackground separates confirmations started from a background notification.
        /// </summary>
        void showConfirmPta(string msg, string keyHandle, bool fromBackground);
        void updateLanguage();
        void showPtaResponseInfo(bool success);
        void updateConfig();
        void closeDialogs();
    }
}
