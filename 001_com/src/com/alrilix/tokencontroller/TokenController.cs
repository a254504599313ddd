/*
 * A single shared controller drives the token app's screen flow: unlocking storage, choosing and
 * checking a PIN, importing token commands, showing one-time codes and handling
 * push-authentication challenges. Commands come from the platform's initial settings or from a
 * configuration fetched over HTTP. They are parsed into parsedCommands and dealt with one at a
 * time from the front: handleStoredCommands prompts for or accepts the first one, and saveToken
 * completes, wipes and pops it. Every dialog is given a CALLBACK_ code, and the view hands that
 * code back to doCallback, which picks the next step. The view must be set through initialise
 * before any method that calls into it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using com.alrilix.tokenlib;
using com.alrilix.tokenlib.authentication;
using com.alrilix.tokenlib.authentication.hotp;
using com.alrilix.tokenlib.commands;
using com.alrilix.tokenlib.config;
using com.alrilix.tokenlib.pta;
using com.alrilix.tokenlib.pta.signing;
using com.alrilix.tokenlib.storage;
using com.alrilix.tokenlib.utils;
using com.alrilix.port;

using TokenLib;

namespace com.alrilix.tokencontroller
{
	/**
	 *  User interface calls the methods of this class. This class handles all user interaction using
	 *  calls to TokenViewInterface functions.
	 *
	 *  To ensure that side-effects do not happen twice (e.g. the popping of entries from the
	 *  parsedCommands list), every method in this class should return before triggering any asynchronous
	 *  callback (i.e. a call to one of the methods of TokenViewInterface).This is to guard
	 *  against the possibility of a callback causing the same method to be called again before it has
	 *  returned.
	 *
	 *  e.g. callback -> view -> user clicks button resulting in the same method being called again.
	 *
	 *  This could happen when using the polldaddy mobile view as it shows new questions by refreshing the
	 *  content of a webview from within one of the JavaScript-to-Java callbacks.
	 *
	 */
	public class TokenController
	{
		/// <summary>
		/// Single shared instance. reset swaps in a new object, so any reference taken earlier from
		/// getInstance still points at the old controller and its state.
		/// </summary>
		private static TokenController instance = new TokenController();

		/// <summary>
		/// Slash-separated text that selectAbout renders with ", " in place of each '/'.
		/// </summary>
		private string buildInfo = "";
		/// <summary>
		/// Only the entry at index 0 is ever acted on. saveToken and rejectNewToken wipe it with
		/// destroyData before popping it.
		/// </summary>
		private CommandList parsedCommands = new CommandList();
		private ConfigConnection configConnection;
		private TokenViewInterface view;
		private readonly object httpLock = new object();
		private readonly PtaController ptaController = new PtaController();
		/// <summary>
		/// Currently selected token. selectToken sets it and checkForNewCommands clears it.
		/// getResponse, CALLBACK_GET_CHALLENGES, handleStoredCommands and refreshAfterSave all read
		/// it.
		/// </summary>
		private string tokenId;
		/// <summary>
		/// Commands waiting to be imported on the next checkForNewCommands. That method sets this
		/// back to null whether or not parsing succeeds.
		/// </summary>
		private InitialCommands initialCommands;
		private ActivityTimer activityTimer;
		/// <summary>
		/// Pending push challenge; an empty object means there is none. verifyPin and
		/// CALLBACK_MAIN_MENU check it before falling back to the main menu.
		/// </summary>
		private PtaChallengeData pushAuthReceived = new PtaChallengeData();
		private bool isHttpConnectionRunning;
		/// <summary>
		/// Runs once at the next selectMainMenu. While it is set, acceptNewToken also skips the
		/// optional PIN prompt.
		/// </summary>
		private Action actionAfterStart = null;
		/// <summary>
		/// One-shot flag: mainMenu receives it once and it is then cleared. A successful config
		/// fetch or enableCheckPtaCapability sets it.
		/// </summary>
		private bool checkPtaCapability = false;

		/// <summary>
		/// Each call clears the activity timer's start time, but only once startTimer has created
		/// the timer.
		/// </summary>
		public static TokenController getInstance()
		{
			if (instance.activityTimer != null) {
				instance.activityTimer.clearStartTime();
			}
			return instance;
		}

		public static void reset()
		{
			instance = new TokenController();
		}
		
		public virtual void initialise(TokenViewInterface view)
		{
			this.view = view;
			buildInfo = PlatformSettings.getBuildInfo();
			initialCommands = new InitialCommands(PlatformSettings.getInitialCommands(), null, true);
			view.updateLanguage();
		}
        
		/// <summary>
		/// The current locale is taken from the OS language list, and the name of the active
		/// translation is returned.
		/// </summary>
		public string loadLocales(string osLanguage) {
			Translation.loadLocales();
			Translation.changeLocale(getDefaultLocale(osLanguage));
			return Translation.getCurrentTranslationName();
		}

		public virtual void startTimer()
		{
			// The timer is created on first use, and every call restarts it.
			if (activityTimer == null) {
				activityTimer = new ActivityTimer();
			}
			activityTimer.resetTimer();
		}

		public virtual void timerOnResume()
		{
			if (activityTimer != null) {
				activityTimer.timerOnResume();
			}
		}

		public virtual void timerOnPause()
		{
			if (activityTimer != null) {
				activityTimer.timerOnPause();
			}
		}

		public virtual void setInitialCommands(string initialCommands)
		{
			this.initialCommands = new InitialCommands(initialCommands, null, true);
		}

		public void resetInitialCommands()
		{
			initialCommands = null;
		}

		public virtual void setBuildInfo(string buildInfo)
		{
			this.buildInfo = buildInfo;
		}

		/// <summary>
		/// Only asks the view to get ready to lock; the actual lock happens in lockIfNeeded. Both
		/// do nothing unless storage is ready and a PIN is required.
		/// </summary>
		public virtual void onSleep()
		{
			try {
				if (SecureStorage.getInstance().getReady() && SecureStorage.getInstance().getPinRequired()) {
					view.prepareToLock();
				}
			} catch (System.Exception e) {
				view.showError(e.Message, "onSleep", CALLBACK_QUIT);
			}
		}

		/// <summary>
		/// Locks storage first, then the view. callUnlock is passed through to the view unchanged.
		/// </summary>
		public virtual void lockIfNeeded(bool callUnlock = true)
		{
			try {
				if (SecureStorage.getInstance().getReady() && SecureStorage.getInstance().getPinRequired()) {
					SecureStorage.getInstance().Lock();
					view.Lock(callUnlock);
				}
			} catch (System.Exception e) {
				view.showError(e.Message, "lock", CALLBACK_QUIT);
			}
		}

		/// <summary>
		/// A null or empty payload clears any pending challenge. Otherwise the challenge is loaded
		/// together with its key handle and approval flag, and verifyPin later reads these to
		/// choose between signing at once and showing the push screen.
		/// </summary>
		public virtual void setPushAuthData(string pushAuthData, string keyHandle = null, bool approved = false)
		{
			if (pushAuthData == null || pushAuthData.Length == 0)
			{
				pushAuthReceived.clear();
				return;
			}
			pushAuthReceived.load(pushAuthData, keyHandle, approved, null);
		}

		public virtual PtaChallengeData getPushAuthData()
		{
			return pushAuthReceived;
		}

		public void setActionAfterStart(Action actionAfterStart)
		{
			this.actionAfterStart = actionAfterStart;
		}

		/// <summary>
		/// The cache is invalidated first so the loaded check sees current storage. On a first run
		/// the storage is created with an empty PIN and pending initial commands are imported.
		/// Otherwise pending initial commands are dropped, and the user is asked for a PIN only if
		/// one is required; if not, the empty PIN is verified directly.
		/// </summary>
		public virtual void unlock(OnUnlockCommand onUnlockCommand)
		{
			try {
				SecureStorage.getInstance().invalidateCache("startup");
				if (!SecureStorage.getInstance().isLoaded()) {
					createStorage();
					view.doFirstRunCallback();
					checkForNewCommands();
				} else {
					resetInitialCommands();
					if (SecureStorage.getInstance().getPinRequired()) {
						view.getCurrentPin(onUnlockCommand);
					} else {
						verifyPin("", true);
					}
				}
			}
			catch (AlrilixTokenException etex) {
				view.showError(etex.ToString(), "unlock", CALLBACK_QUIT);
			}
		}

		public virtual void getNewConfig(string newActivationUrl)
		{
			// httpLock guards isHttpConnectionRunning. A call made while a fetch is still marked
			// running is dropped silently. The flag is cleared again in getURLSucceeded and
			// getURLFailed, or at once when no URL is given.
			lock (httpLock) {
				if (!isHttpConnectionRunning) {
					isHttpConnectionRunning = true;
					if (!String.IsNullOrEmpty(newActivationUrl)) {
						// launchURLGetter is async void, so it hands control back at its first
						// await that does not complete at once. The lock is therefore released
						// before the fetch ends, and the flag alone marks the fetch as running.
						launchURLGetter(newActivationUrl);
					} else {
						isHttpConnectionRunning = false;
						view.showError(Translation.t("ERROR_INTERNAL_CONFIGURATION_ERROR"), "get new config error", CALLBACK_QUIT);
					}
				}
			}
		}

		public virtual void selectNewStorage()
		{
			view.choosePin();
		}

		/// <summary>
		/// Shows the menu first, then creates any missing push keys and sends provisioning data.
		/// Storage and crypto failures there are only logged, so the menu stays on screen.
		/// </summary>
		public virtual void selectMainMenu_first()
		{
			selectMainMenu();
			try {
				ptaController.generateMissingKeys();
				ptaController.sendDataToProvisioningIfNeeded(false);
			}
			catch (StorageException e) {
				Logger.Log("error, generate keys, " + e);
			}
			catch (CryptoException e) {
				Logger.Log("error, generate keys, " + e);
			}
		}

		/// <summary>
		/// The capability flag and the push data are both cleared after the menu is shown.
		/// </summary>
		public virtual void selectMainMenu()
		{
            
			List<object> tokenList = SecureStorage.getInstance().getTokens();
			view.mainMenu(tokenList, checkPtaCapability);
			checkPtaCapability = false;
			setPushAuthData(null);
			if (actionAfterStart != null) {
				// actionAfterStart is cleared before the action runs, so an action that itself
				// calls selectMainMenu does not run twice.
				var action = actionAfterStart;
				actionAfterStart = null;
				action();
			}
            
		}

		public virtual void processPushAuth()
		{
			view.processPushAuth();
		}

		public virtual void selectSettingsMenu()
		{
			view.settingsMenu();
		}

		/// <summary>
		/// osLanguage is a semicolon-separated list, for example "de_DE;en_US". The first entry in
		/// LanguageSelection's sorted order wins. "en_gb" is returned when translations are not
		/// loaded or nothing matches.
		/// </summary>
		private string getDefaultLocale(string osLanguage)
		{
			if (Translation.isLoaded()) {
				List<string> osLanguages = osLanguage.Split(';').ToList();
				List<string> currentLanguages = Translation.listTranslationCodes().ToList();

				string language = LanguageSelection.GetSortedAvailableLanguages(osLanguages, currentLanguages)
					.Select(x => x.AvailableLanguage).FirstOrDefault();

				if (language != null) {
					return language;
				}
			}

			return "en_gb";
		}

		/// <summary>
		/// Returns the part before the first underscore, so "en_gb" gives "en". A code with no
		/// underscore is returned whole.
		/// </summary>
		private static string ExtractLanguageOnly(string code)
		{
			int pos = code.IndexOf('_');
			if (pos != -1) {
				return code.Substring(0, pos);
			}
			return code;
		}

		/// <summary>
		/// With an empty list this does nothing and returns false. Otherwise it finishes saving the
		/// front command, removes demo tokens, sends provisioning data, then wipes and pops the
		/// command. It returns true only when demo tokens were deleted, which tells the caller to
		/// refresh the token list.
		/// </summary>
		private bool saveToken()
		{
			bool tokenListChanged = false;
			if (parsedCommands.size() > 0) {
				parsedCommands.get(0).completeSave();

				tokenListChanged = deleteDemoTokensIfOtherExist();

				ptaController.sendDataToProvisioningIfNeeded(false);
				
				parsedCommands.get(0).destroyData();
				parsedCommands.popFront();

				SecureStorage.getInstance().invalidateCache("new token accepted");
			}

			return tokenListChanged;
		}

		/// <summary>
		/// Works in two passes over one snapshot of the token list: the first looks for any
		/// non-demo token, the second deletes every demo token. For example, [demo, A] deletes the
		/// demo and returns true, while [demo] alone deletes nothing and returns false.
		/// </summary>
		private bool deleteDemoTokensIfOtherExist()
		{
			var storage = SecureStorage.getInstance();
			var tokens = storage.getTokens();
            
				// delete all demo tokens if other tokens exist

            bool hasNonDemoToken = false;
            foreach (var token in tokens)
            {
                if (!TokenInfo.IsDemoToken(((TokenInfo)token).getTokenId()))
                {
                    hasNonDemoToken = true;
                    break;
                }
            }

            var deletedDemoTokens = false;

            if (hasNonDemoToken)
            {
                foreach (var token in tokens)
                {
                    var tokenId = ((TokenInfo)token).getTokenId();
                    if (TokenInfo.IsDemoToken(tokenId))
                    {
                        storage.deleteToken(tokenId);
                        deletedDemoTokens = true;
                    }
                }
            }

            return deletedDemoTokens;
		}

		/// <summary>
		/// Reopens the selected token if there is one, otherwise shows the main menu.
		/// </summary>
		private void selectTokenAction()
		{
			try {
				if (tokenId != null) {
					selectToken(tokenId, false);
				} else {
					selectMainMenu();
				}
			} catch (AlrilixTokenException etex) {
				view.showError(etex.getMessage(), "doChangePin", CALLBACK_MAIN_MENU);
			}
		}

		/// <summary>
		/// The id is copied first because selectMainMenu can run actionAfterStart. The main menu is
		/// shown when no token is selected or the list changed, and a selected token is then
		/// reopened on top. For example, tokenId "X" with a forced refresh shows the menu and then
		/// token "X".
		/// </summary>
		private void refreshAfterSave(bool forceTokenListRefresh)
		{
			var tokenId = this.tokenId;

			if (tokenId == null || forceTokenListRefresh) {
				selectMainMenu();
			}

			if (tokenId != null) {
				selectToken(tokenId, false);
			}
		}

		/// <summary>
		/// Checks complexity and confirmation, sets the PIN, then saves the pending front command.
		/// CALLBACK_SET_EMPTY_PIN reaches this with two empty strings. A complexity failure returns
		/// to PIN selection through CALLBACK_CREATE_NEW_STORAGE. Returns true only on success.
		/// </summary>
		public virtual bool createNewStorage(string pin, string confirm, bool selectMainMenu = true)
		{
			try {
				PinComplexity.verifyPin(pin, confirm);
				SecureStorage.getInstance().changePin(pin);
				var tokenListChanged = saveToken();

				if (selectMainMenu) {
					refreshAfterSave(tokenListChanged);
				}

				view.updateConfig();
				return true;
			}
			catch (PinComplexityException ex) {
				view.showError(ex.getMessage(), "verifyPinLength", CALLBACK_CREATE_NEW_STORAGE);
			}
			catch (AlrilixTokenException etex) {
				view.showError(etex.getMessage(), "doChangePin", CALLBACK_CREATE_NEW_STORAGE);
			}
			return false;
		}
        
		/// <summary>
		/// Creates and unlocks storage under an empty PIN. If that fails, an error is shown and the
		/// app quits.
		/// </summary>
		public virtual void createStorage()
		{
			try {
				var pin = "";
                SecureStorage.getInstance().create(pin);
                SecureStorage.getInstance().unlock(pin);
            }
			catch (StorageException stex) {
				view.showError(Translation.t("ERROR_STORAGE_CREATION_FAILED"), stex.getMessage(), CALLBACK_QUIT);
			}
		}
        
		public virtual void quit()
		{
			view.quit();
		}

		public virtual void quitWithoutMessage()
		{
			view.quitWithoutMessage();
		}

		/// <summary>
		/// With no pending commands this goes to the main menu. Otherwise the token to display is
		/// the selected one; if none is selected, it is the first child (index 0) when the
		/// command's token is a parent, or else the command's own token. A command that needs a
		/// user key gets a prompt, and any other is accepted with an empty key.
		/// </summary>
		public virtual void handleStoredCommands(bool askForPinSetup)
		{
			try {
				if (parsedCommands.size() == 0) {
					selectMainMenu();
				} else {
					var firstCommand = parsedCommands.get(0);
					var id = tokenId;
					if (id == null) {
						if (SecureStorage.getInstance().isParentToken(firstCommand.getTokenId())) {
							id = SecureStorage.getInstance().getChildTokenId(firstCommand.getTokenId(), 0);
						} else {
							id = firstCommand.getTokenId();
						}
					}
					if (firstCommand.isUserKeyRequired()) {
						view.newTokenPrompt(SecureStorage.getInstance().getToken(id), firstCommand.getUserResponseEncoding());
					} else {
						acceptNewToken("", askForPinSetup);
					}
				}
			}
			catch (StorageFullException sfex) {
				view.showError(sfex.getMessage(), "handleStoredCommands", CALLBACK_QUIT);
			}
			catch (AlrilixTokenException etex) {
				view.showError(etex.getMessage(), "handleStoredCommands", CALLBACK_MAIN_MENU);
			}
			catch (System.OutOfMemoryException) {
				view.showError(Translation.t("ERROR_OUT_OF_MEMORY"), "handleStoredCommands", CALLBACK_QUIT);
			}
		}

		/// <summary>
		/// Unlocks the front command with the user key; a wrong key returns to
		/// handleStoredCommands, which prompts again. The command stays in the list through both
		/// PIN branches below, until createNewStorage saves it. For example, with a minimum of 4, a
		/// current length of 0 and askForPinSetup true, the mandatory notice is shown and it leads
		/// to PIN selection.
		/// </summary>
		public virtual void acceptNewToken(string userKey, bool askForPinSetup)
		{
			try {
				parsedCommands.get(0).unlock(Util.stringToBytes(userKey));

				int minLength = PinComplexity.getMinimumPinLength();
				var secureStorage = SecureStorage.getInstance();

				// Length of the PIN currently set, read from the stored PinLength option.
				int currentPinLength = Util.bytesToInt(secureStorage.getOption("PinLength"));
				var platformTools = TokenLib.Standard.PlatformTools.Get();
				// The comparison with true turns a missing tools object or biometrics helper into
				// false.
				var isBiometricsHardwareDetected  = platformTools?.GetBiometricsHelper()?.IsHardwareDetected() == true;
				var isBiometricsAllowed = getBiometricsAllowed(minLength, isBiometricsHardwareDetected);
                secureStorage.SetBiometricsAllowed(isBiometricsAllowed);

                // The PIN is optional here, so the user may set one or keep an empty PIN.
                if (actionAfterStart == null && askForPinSetup && minLength == 0 && currentPinLength == 0) {
					view.showPrompt(Translation.t("MESSAGE_SET_PIN_OPTIONAL"), Translation.t("TITLE_CREATE_PIN"), Translation.t("MENU_YES"), CALLBACK_CREATE_NEW_STORAGE, Translation.t("MENU_NO"), CALLBACK_SET_EMPTY_PIN);
				} else if (askForPinSetup && minLength > currentPinLength) {
					view.showNotification(string.Format(Translation.t("MESSAGE_MINIMUM_PIN_REQUIRED"), minLength), Translation.t("TITLE_CREATE_PIN"), CALLBACK_CREATE_NEW_STORAGE);
				} else {
					var tokenListChanged = saveToken();

					refreshAfterSave(tokenListChanged);
				}
			}
			catch (UserKeyVerificationException) {
				view.showError(Translation.t("ERROR_INCORRECT_TOKEN_KEY"), "acceptNewToken UserKeyVerficationException", CALLBACK_HANDLE_STORED);
			}
			catch (AlrilixTokenException etex) {
				view.showError(etex.getMessage(), "acceptNewToken", CALLBACK_HANDLE_STORED);
			}
		}

		private bool getBiometricsAllowed(int minPinLength, bool isBiometricsHardwareDetected)
		{
			// Biometrics are allowed only when the hardware is detected and either the minimum PIN
			// length is zero or less, or no token denies biometrics.
			var isBiometricsAllowed = isBiometricsHardwareDetected && //Cannot use biometrics at all if the hardware is not detected...
			                          //Without a pin, or if no token denies biometrics....
			                          (minPinLength <= 0 
			                           || string.IsNullOrWhiteSpace(getNamesOfTokensWithBiometricsDenied()));
			return isBiometricsAllowed;
		}

		public string getNamesOfTokensWithBiometricsDenied()
		{
			return PinComplexity.getNamesOfTokensWithBiometricsDenied();
		}
        
		/// <summary>
		/// Wipes and drops the front command, then shows the main menu. Any exception is shown with
		/// CALLBACK_HANDLE_STORED.
		/// </summary>
		public virtual void rejectNewToken()
		{
			try {
				parsedCommands.get(0).destroyData();
				parsedCommands.popFront();
				selectMainMenu();
			}
			catch (System.Exception e) {
				view.showError(e.Message, "rejectNewoken", CALLBACK_HANDLE_STORED);
			}
		}

		/// <summary>
		/// Parses into a local list that is never added to parsedCommands. The first command's
		/// initial config is saved and its key data is then wiped.
		/// </summary>
		public void saveNewCommands(byte[] newCommands, string usedConfigUrl)
		{
			var parsedList = new CommandList();
			saveNewCommands_noDestroy(newCommands, ref parsedList, usedConfigUrl);
			if (parsedList.size() > 0) {
				parsedList.get(0).destroyData();
			}
		}

		/// <summary>
		/// ref lets the caller's list, including the parsedCommands field, be replaced by the
		/// parsed result. Only the first command's initial config is saved here.
		/// </summary>
		private void saveNewCommands_noDestroy(byte[] newCommands, ref CommandList parsedCommandsRef, string usedConfigUrl)
		{
			parsedCommandsRef = CommandList.parseCommands(newCommands, usedConfigUrl);
			if (parsedCommandsRef.size() > 0) {
				parsedCommandsRef.get(0).saveInitialTokenConfig();
			}
		}

		/// <summary>
		/// Clears the selection and the pending list, then imports initialCommands if any;
		/// otherwise it shows the main menu. Corrupt commands lead to an error that returns to the
		/// main menu. parseComplete stays false only when an exception escapes, and in that case
		/// the front command's key data is wiped before the outer catch shows the error.
		/// </summary>
		private void checkForNewCommands()
		{
			try {
				this.tokenId = null;
				this.parsedCommands = new CommandList();
				bool parseComplete = false;
				try {
					if (initialCommands != null && !string.IsNullOrEmpty(initialCommands.Commands)) {
						try {
							saveNewCommands_noDestroy(Util.stringToBytes(initialCommands.Commands), ref parsedCommands, initialCommands.ConfigUrl);
							handleStoredCommands(initialCommands.AskForPinSetup);
						} catch (InvalidCommandException) {
							view.showError(Translation.t("ERROR_CORRUPTED_COMMAND"), initialCommands.Commands, CALLBACK_MAIN_MENU);
						}finally {
							resetInitialCommands();
						}
					} else {
						selectMainMenu();
					}
					parseComplete = true;
				} finally {
					if (!parseComplete && parsedCommands.size() > 0) { // delete key data on unlikely failure
						parsedCommands.get(0).destroyData();
					}
				}
			}
			catch (StorageFullException sfex) {
				view.showError(sfex.getMessage(), "checkForNewCommands", CALLBACK_QUIT);
			}
			catch (AlrilixTokenException etex) {
				view.showError(etex.getMessage(), "checkForNewCommands", CALLBACK_MAIN_MENU);
			}
			catch (System.OutOfMemoryException) {
				view.showError(Translation.t("ERROR_OUT_OF_MEMORY"), "checkForNewCommands", CALLBACK_QUIT);
			}
		}

		/// <summary>
		/// A false result from unlock means a wrong PIN, shown with CALLBACK_UNLOCK so the user can
		/// try again. On success, an approved challenge that needs no IP approval is signed at
		/// once. Any other pending challenge opens the push screen, and with none the main menu is
		/// shown if requested. Push keys and provisioning run after every successful unlock.
		/// </summary>
		public virtual bool verifyPin(string pin, bool selectMainMenu = true)
		{
			try {
				var storage = SecureStorage.getInstance();
				if (storage.unlock(pin)) {
					if (!pushAuthReceived.isEmpty()) {
						if (pushAuthReceived.isApproved && !pushAuthReceived.needApproveIP) {
							sign(pushAuthReceived.challenge, pushAuthReceived.tokenID, false);
							setPushAuthData(null);
						} else {
							processPushAuth();
						}
                    } else if (selectMainMenu) {
						this.selectMainMenu();
					}
					ptaController.generateMissingKeys();
					ptaController.sendDataToProvisioningIfNeeded(false);
					return true;
				} else {
					view.showError(Translation.t("ERROR_INCORRECT_PIN"), "verifyPin unlock", CALLBACK_UNLOCK);
				}
			} catch (AlrilixTokenException ex) {
				view.showError("Unable to verify pin: " + ex.getMessage(), "verifyPin", CALLBACK_QUIT);
			}
			return false;
		}

		/// <summary>
		/// The running flag is cleared before anything else. On HTTP_OK with ready storage, the
		/// body becomes the initial commands and is imported. On HTTP_OK with storage not ready,
		/// nothing happens. Other codes map to messages; for example, code 500 shows the
		/// invalid-response text followed by " (500)".
		/// </summary>
		public virtual void getURLSucceeded(HTTPResponse response, string usedUrl)
		{
			lock (httpLock) {
				isHttpConnectionRunning = false;
			}
			if (response.code == HTTPResponse.HTTP_OK) {
				if (SecureStorage.getInstance().getReady()) {
					checkPtaCapability = true;
					initialCommands = new InitialCommands(response.body, usedUrl, true);
					checkForNewCommands();
				}
			} else {
				// After the dialog the app goes through startNormally.
				int nextCommand = CALLBACK_STARTUP;
				string msg;
				switch (response.code)
				{
					case HTTPResponse.HTTP_UNAUTHORIZED:
						msg = Translation.t("ERROR_UNKNOWN_DEVICE");
						view.showError(msg, "getURLSucceeded", nextCommand);
						break;
					case HTTPResponse.HTTP_GONE:
						msg = Translation.t("ERROR_NO_TOKENS_AVAILABLE");
						view.showNotification(msg, Translation.t("TITLE_NO_TOKENS"), nextCommand);
						break;
					default:
						msg = Translation.t("ERROR_INVALID_SERVER_RESPONSE") + " (" + response.code + ")";
						view.showError(msg, "getURLSucceeded", nextCommand);
                        break;
				}
			}
		}

		/// <summary>
		/// The error flag decides between an error dialog and a plain notice titled with
		/// TITLE_NOTICE.
		/// </summary>
		public virtual void getURLFailed(string reason, string context, bool error)
		{
			lock (httpLock) {
				isHttpConnectionRunning = false;
			}
			// After the message, startup runs again.
			int nextCommand = CALLBACK_STARTUP;

			if (error) {
				view.showError(reason, context, nextCommand);
			} else {
				view.showNotification(reason, Translation.t("TITLE_NOTICE"), nextCommand);
			}
		}

		/// <summary>
		/// An index outside the token list is a configuration error and quits. A postponed token
		/// has its stored command loaded into parsedCommands and is handled with PIN setup asked.
		/// Any other token is opened by its id.
		/// </summary>
		public virtual void selectToken(int tokenIndex, bool refreshOnly = false)
		{
			try {
				var tokenList = SecureStorage.getInstance().getTokens();
				if (tokenIndex < 0 || tokenIndex >= tokenList.Count) {
					view.showError(Translation.t("ERROR_INTERNAL_CONFIGURATION_ERROR"), "index=" + tokenIndex, CALLBACK_QUIT);
				} else {
					var tokenInfo = (TokenInfo) tokenList[tokenIndex];

					if (tokenInfo.isPostponed()) {
						parsedCommands = CommandList.loadCommand(tokenInfo.getTokenId());
						tokenId = tokenInfo.getTokenId();
						handleStoredCommands(true);
					} else {
						selectToken(tokenInfo.getTokenId(), refreshOnly);
					}
				}
			} catch (StorageException stex) {
				view.showError(Translation.t("ERROR_CORRUPTED_COMMAND"), "selectToken: " + stex.getMessage(), CALLBACK_MAIN_MENU);
			} catch (AlrilixTokenException etex) {
				view.showError(etex.getMessage(), "selectToken", CALLBACK_QUIT);
			}
		}

		/// <summary>
		/// tokenId is set first because getResponse and CALLBACK_GET_CHALLENGES read it later. A
		/// non-empty challenges option leads to challenge input, a non-empty TimeStep option to a
		/// time-based code, and anything else to an event-based code.
		/// </summary>
		private void selectToken(string tokenId, bool refreshOnly)
		{
			this.tokenId = tokenId;
			if (SecureStorage.getInstance().getStringWithDefault(tokenId, StorageKeys.PASSWORD_CHALLENGES, "").Length > 0)
			{
				selectGetChallenges(tokenId);
			} else if (isTimeBased(tokenId))
			{
				selectTOTP(tokenId, refreshOnly);
            } else {
				selectAutoOTP(tokenId);
			}
		}

		private static bool isTimeBased(string tokenId)
		{
			return SecureStorage.getInstance().getStringWithDefault(tokenId, "TimeStep", "").Length > 0;
		}

		private void selectAutoOTP(string tokenId)
		{
			doAutoOTP(tokenId);
		}

		/// <summary>
		/// The generator is wiped in finally even when generation throws, and the code is shown
		/// only after that. refreshOnly is passed to the view unchanged.
		/// </summary>
		private void selectTOTP(string tokenId, bool refreshOnly) {
			try {
				var totpgen = new OTPAuthenticationGenerator(new TimeBasedPersistedOTP(tokenId));
				TokenInfo tokenInfo = null;
				OTPAuthenticationGenerator.Response response;
				try {
					tokenInfo = SecureStorage.getInstance().getToken(tokenId);
					response = totpgen.getAutoOTP();
				}
				finally {
					totpgen.destroyData();
				}
				view.showOtp(Util.spacify(response.password), response.validityBegin, response.validityEnd, tokenInfo, refreshOnly);
			} catch (AlrilixTokenException etex) {
				view.showError(etex.getMessage(), "selectTOTP", CALLBACK_MAIN_MENU);
			}
		}

		private void selectGetChallenges(string tokenId)
		{
			try {
				string[] fields = SecureStorage.getInstance().getChallengeFields(tokenId);
				view.getChallenges(SecureStorage.getInstance().getToken(tokenId), fields);
			} catch (AlrilixTokenException etex) {
				view.showError(etex.getMessage(), "selectGetChallenges", CALLBACK_QUIT);
			}
		}

		/// <summary>
		/// Uses the tokenId stored by selectToken. A missing challenge returns to the challenge
		/// input screen.
		/// </summary>
		public virtual void getResponse(string[] fields)
		{
			try {
				var hotpgen = new OTPAuthenticationGenerator(new EventBasedPersistedOTP(tokenId));
				OTPAuthenticationGenerator.Response response;
				try {
					response = hotpgen.getResponseOTP(fields);
				}
				finally {
					hotpgen.destroyData();
				}
				view.showOtp(Util.spacify(response.password), response.validityBegin, response.validityEnd, SecureStorage.getInstance().getToken(tokenId), false);
			} catch (InvalidChallengeException inex) {
				view.showError(Translation.t("ERROR_MISSING_CHALLENGE"), inex.getMessage(), CALLBACK_GET_CHALLENGES);
			} catch (AlrilixTokenException etex) {
				view.showError(etex.getMessage(), "doAutoOTP", CALLBACK_MAIN_MENU);
			}
		}

		/// <summary>
		/// When the token has a non-empty URL option, the password is appended directly to that URL
		/// and opened instead of being displayed.
		/// </summary>
		private void doAutoOTP(string tokenId)
		{
			try {
				var hotpgen = new OTPAuthenticationGenerator(new EventBasedPersistedOTP(tokenId));
				OTPAuthenticationGenerator.Response response;
				try {
					response = hotpgen.getAutoOTP();
				}
				finally {
					hotpgen.destroyData();
				}
				string url = SecureStorage.getInstance().getStringWithDefault(tokenId, "URL", "");
				if (url.Length == 0) {
					view.showOtp(Util.spacify(response.password), response.validityBegin, response.validityEnd, SecureStorage.getInstance().getToken(tokenId), false);
				} else {
					view.openURL(url + response.password);
				}
			} catch (AlrilixTokenException etex) {
				view.showError(etex.getMessage(), "doAutoOTP", CALLBACK_MAIN_MENU);
			}
		}

		/// <summary>
		/// When a minimum PIN length applies, the notice's callback then opens the change-PIN
		/// screen.
		/// </summary>
		public virtual void selectChangePin()
		{
			if (PinComplexity.getMinimumPinLength() > 0) {
				string notice = string.Format(Translation.t("MESSAGE_MINIMUM_PIN_REQUIRED"), PinComplexity.getMinimumPinLength());
				view.showNotification(notice, Translation.t("TITLE_CHANGE_PIN"), CALLBACK_CHANGE_PIN);
			} else {
				selectChangePinWithoutNotice();
			}
		}

		private void selectChangePinWithoutNotice()
		{
			view.changePin();
		}

		/// <summary>
		/// On success this goes through doCallback(CALLBACK_MAIN_MENU), so a pending push challenge
		/// is shown in place of the menu. A complexity failure returns to the change-PIN screen.
		/// Returns true only on success.
		/// </summary>
		public virtual bool doChangePin(string pin, string confirm, bool selectMainMenu = true)
		{
			try {
				PinComplexity.verifyPin(pin, confirm);
				SecureStorage.getInstance().changePin(pin);
                if (selectMainMenu)
				{
                    doCallback(CALLBACK_MAIN_MENU);
                }
				view.updateConfig();
                return true;
			} catch (PinComplexityException ex) {
				view.showError(ex.getMessage(), "verifyPinLength", CALLBACK_CHANGE_PIN);
			} catch (AlrilixTokenException etex) {
				view.showError(etex.getMessage(), "doChangePin", CALLBACK_MAIN_MENU);
			}
            return false;
		}

		/// <summary>
		/// Each '/' becomes ", ", so "1.2/abc" is shown as "1.2, abc".
		/// </summary>
		public virtual void selectAbout()
		{
			var aboutText = new StringBuilder();
			for (int i = 0; i < buildInfo.Length; i++)
			{
				if (buildInfo[i] != '/')
				{
					aboutText.Append(buildInfo[i]);
				}
				else
				{
					aboutText.Append(", ");
				}
			}
			view.showAbout(aboutText.ToString());
		}

		/// <summary>
		/// When the last token is removed, the platform's initial commands are queued again, with
		/// false where the other call sites pass true, and are imported at once. Biometrics
		/// permission is then recomputed for the changed token set before the menu is shown.
		/// </summary>
		public virtual void deleteToken(string tokenId)
		{
			var storage = SecureStorage.getInstance();
			storage.deleteToken(tokenId);
			if (storage.getTokens().Count == 0) {
				initialCommands = new InitialCommands(PlatformSettings.getInitialCommands(), null, false);
				checkForNewCommands();
			}
			
			var platformTools = TokenLib.Standard.PlatformTools.Get();
			var isBiometricsHardwareDetected  = platformTools?.GetBiometricsHelper()?.IsHardwareDetected() == true;
			var minPinLength = PinComplexity.getMinimumPinLength();
			var isBiometricsAllowed = getBiometricsAllowed(minPinLength, isBiometricsHardwareDetected);
			storage.SetBiometricsAllowed(isBiometricsAllowed);
			selectMainMenu();
		}

		public virtual void ConfirmPta(string message, string keyHandle, bool fromBackground)
		{
			view.showConfirmPta(message, keyHandle, fromBackground);
		}

		/// <summary>
		/// A storage failure while saving the chosen locale is ignored, and the view is refreshed
		/// either way.
		/// </summary>
		public virtual void changeTranslation(int translationId)
		{
			try {
				var language = Translation.changeLocale(translationId);
				SecureStorage.getInstance().setOption("CurrentLocale", Util.stringToBytes(language));
			}
			catch (StorageException) {
			}
			view.updateLanguage();
			view.updateConfig();
			selectSettingsMenu();
		}

		/// <summary>
		/// With a URL, the wait screen is awaited first, and the connection is then kept in
		/// configConnection so cancelWaitScreen can cancel it.
		/// </summary>
		private async void launchURLGetter(string url)
		{
			if (url == null || url.Length == 0) {
				view.showError(Translation.t("ERROR_INTERNAL_CONFIGURATION_ERROR"), "empty url", CALLBACK_QUIT);
			} else {
				await view.waitScreen(Translation.t("MESSAGE_GETTING_TOKENS"), Translation.t("MENU_CANCEL"));
				configConnection = new ConfigConnection(view, url);
				configConnection.start();
			}
		}

		public virtual void cancelWaitScreen()
		{
			configConnection?.cancel();
		}

		/// <summary>
		/// These codes travel with dialogs to the view and come back through doCallback. The value
		/// 6 is not defined, and CALLBACK_NOTHING (-1) does nothing.
		/// </summary>
		public const int CALLBACK_QUIT              = 0;
		public const int CALLBACK_HANDLE_STORED     = 1;
		public const int CALLBACK_CREATE_NEW_STORAGE = 2;
		public const int CALLBACK_UNLOCK            = 3;
		public const int CALLBACK_MAIN_MENU         = 4;
		public const int CALLBACK_GET_CHALLENGES    = 5; // needs to have token id preset in this object
		public const int CALLBACK_NOTHING           = -1;
		public const int CALLBACK_SETTINGS_MENU     = 7;
		public const int CALLBACK_CHANGE_PIN        = 8;
		public const int CALLBACK_CHECK_FOR_NEW_TOKENS = 9;
		public const int CALLBACK_REJECT_NEW_TOKEN  = 10;
		public const int CALLBACK_ABOUT_MENU        = 11;
		public const int CALLBACK_SELECT_TOKEN_MENU = 12;
		public const int CALLBACK_SET_EMPTY_PIN = 13;
		public const int CALLBACK_STARTUP = 14;
		public const int CALLBACK_QUIT_WITHOUT_MESSAGE = 15;

		/// <summary>
		/// Any code not listed below throws ArgumentException, with the code as its message.
		/// </summary>
		public virtual void doCallback(int callbackType)
		{
			switch (callbackType) {
				case CALLBACK_QUIT:
					quit();
					break;
				case CALLBACK_HANDLE_STORED:
					handleStoredCommands(true);
					break;
				case CALLBACK_CREATE_NEW_STORAGE:
					selectNewStorage();
					break;
				case CALLBACK_UNLOCK:
					unlock(OnUnlockCommand.SelectMainMenu);
					break;
				case CALLBACK_MAIN_MENU:
					// A pending push challenge takes priority over the main menu.
					if (pushAuthReceived.isEmpty()) {
						selectMainMenu();
					} else {
						processPushAuth();
					}

					break;
				case CALLBACK_SETTINGS_MENU:
					// Started from About screen
					selectSettingsMenu();
					break;
				case CALLBACK_CHANGE_PIN:
					// Started from Change Pin notice screen
					selectChangePinWithoutNotice();
					break;
				case CALLBACK_CHECK_FOR_NEW_TOKENS:
					checkForNewCommands();
					break;
				case CALLBACK_GET_CHALLENGES:
					selectGetChallenges(tokenId);
					break;
				case CALLBACK_REJECT_NEW_TOKEN:
					rejectNewToken();
					break;
				case CALLBACK_ABOUT_MENU:
					selectAbout();
					break;
				case CALLBACK_SELECT_TOKEN_MENU:
					selectTokenAction();
					break;
				case CALLBACK_SET_EMPTY_PIN:
					createNewStorage("", "");
					break;
				case CALLBACK_STARTUP:
					startNormally();
					break;
				case CALLBACK_QUIT_WITHOUT_MESSAGE:
					quitWithoutMessage();
					break;
				case CALLBACK_NOTHING:
					break;

				default:
                        throw new System.ArgumentException(callbackType.ToString());
			}
		}

		public virtual void doTokenSpecificCallback(int callbackType, string tokenId)
		{
			// Only DO_AUTO_OTP is handled here, and it produces an event-based code for the
			// given token.
			if (TokenSpecificCallback.DO_AUTO_OTP == callbackType) {
				selectAutoOTP(tokenId);
			}
		}

		public virtual PtaController getPtaController()
		{
			return ptaController;
		}

		/// <summary>
		/// Storage failures here are ignored silently, and provisioning data is sent after the
		/// platform info is stored.
		/// </summary>
		public virtual void setPlatformInfo(string platform, string platformVersion)
		{
			try {
				ptaController.setPlatformInfo(platform, platformVersion);
				ptaController.sendDataToProvisioningIfNeeded(false);
			}
			catch (StorageException) {
			}
		}

		/// <summary>
		/// The new notification id is followed by a provisioning send, and storage failures are
		/// ignored.
		/// </summary>
		public virtual void setNotificationId(string notificationId)
		{
			try {
				ptaController.setNotificationId(notificationId);
				ptaController.sendDataToProvisioningIfNeeded(false);
			}
			catch (StorageException) {
			}
		}

		public virtual void setNotificationIdOutdatedFlag()
		{
			try {
				ptaController.setNotificationIdOutdatedFlag();
			}
			catch (StorageException ex) {
				view.showError(ex.getMessage(), "setNotificationIdOutdatedFlag", CALLBACK_MAIN_MENU);
			}
		}

		/// <summary>
		/// A storage failure is reported as false, meaning not missing.
		/// </summary>
		public virtual bool isNotificationIdMissing()
		{
			try {
				return ptaController.isNotificationIdMissing();
			}
			catch (StorageException) {
				return false;
			}
		}

		/// <summary>
		/// sendSynchronously only affects the provisioning send; verifyPin passes false. Signer
		/// failures return to the main menu.
		/// </summary>
		public virtual void sign(string challengeJson, string tokenId, bool sendSynchronously)
		{
			try {
				Logger.Log("push, signing");
				ptaController.sign(challengeJson, tokenId);
				ptaController.sendDataToProvisioningIfNeeded(sendSynchronously);
			}
			catch (SignerException ex) {
				view.showError(ex.getMessage(), "sign", CALLBACK_MAIN_MENU);
			}
		}

		public virtual TokenLibPtaState getPtaState() {
			return ptaController.getPtaState();
		}

		public virtual void showPtaResponseInfo(bool success)
		{
			if (view != null) {
				view.showPtaResponseInfo(success);
			}
		}

		/// <summary>
		/// This is the target of CALLBACK_STARTUP, used after failed or rejected config fetches.
		/// </summary>
		public void startNormally()
		{
			if (SecureStorage.getInstance().isLocked()) {
				unlock(OnUnlockCommand.SelectMainMenu);
			} else {
				selectMainMenu();
			}
		}

		/// <summary>
		/// The app counts as activated as soon as any config URL has been recorded.
		/// </summary>
		public bool isActivated()
		{
			return SecureStorage.getInstance().GetMostRecentConfigUrl_OrNull() != null;
		}

		public void enableCheckPtaCapability()
		{
			checkPtaCapability = true;
		}

		/// <summary>
		/// The helpers below pass straight through to the view. Their default of CALLBACK_NOTHING
		/// makes dismissing the dialog do nothing.
		/// </summary>
		public void showNotification(string message, string title, int nextCommandType = CALLBACK_NOTHING)
		{
			view.showNotification(message, title, nextCommandType);
		}
		
		public void showError(string msg, string context, int nextCommandType = CALLBACK_NOTHING)
		{
			view.showError(msg, context, nextCommandType);
		}

		public void showPrompt(string message, string title, string yesText, int yesCallback, string noText, int noCallback)
		{
			view.showPrompt(message, title, yesText, yesCallback, noText, noCallback);
		}
		public void showPrompt(string message, string title, string yesText, string noText, Action<bool> callback)
		{
			view.showPrompt(message, title, yesText, noText, callback);
		}
		
		/// <summary>
		/// Does nothing when initialise has not set a view.
		/// </summary>
		public void closeDialogs()
		{
			view?.closeDialogs();
			
		}
	}
}
