/*
 * Runs lifecycle, startup and push handling over the TokenController and SecureStorage singletons.
 * Each startup entry point calls InitUI first. The URL-less and URL paths then wait for the EULA
 * callback before showing the page and then starting normally, adding a token from a link, or
 * trying auto-activation. Static state shared with the push handlers holds the platform strings,
 * the notification id and closeAppAfterPush, which FinishPush reads. waitingForAutoActivation
 * holds back the normal start until the app resumes or gains focus.
 */
namespace XTokenPortable
{
  using com.alrilix.port;
  using com.alrilix.tokencontroller;
  using com.alrilix.tokenlib.config;
  using com.alrilix.tokenlib.pta;
  using com.alrilix.tokenlib.storage;
  using com.alrilix.tokenlib.utils;
  using System;
  using System.Linq;
  using System.Threading.Tasks;
  using TokenLib;
  using TokenLib.Standard;
  using Xamarin.Forms;
  using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
  using AndroidApp = Xamarin.Forms.PlatformConfiguration.AndroidSpecific.Application;

public class App : Xamarin.Forms.Application
	{
		/// <summary>
		/// Built on the first InitUI call and reused by every later startup.
		/// </summary>
		private ALRILIXNavigationPage navPage;

		public static string notificationId = null;

		/// <summary>
		/// Set by the push handlers and read by FinishPush; true when the app should close after
		/// the push is handled.
		/// </summary>
		public static bool closeAppAfterPush { get; private set; }
	  /// <summary>
	  /// Filled by the constructor; before an App exists, StorePushData sends null platform info.
	  /// </summary>
	  private static string platform;
		private static string platformVersion;

		public static bool IsInForeground { get; private set; }
		public static bool IgnoreLifecycle { get; set; }

		/// <summary>
		/// True while an opened auto-activation link is pending; the normal start then waits for
		/// CancelAutoActivation.
		/// </summary>
		private bool waitingForAutoActivation = false;

		public App()
		{
		  AndroidApp.UseWindowSoftInputModeAdjust(On<Xamarin.Forms.PlatformConfiguration.Android>(), WindowSoftInputModeAdjust.Resize);
			IPlatformTools platformTools = DependencyService.Get<IPlatformTools>();
			platform = platformTools.GetPlatform();
		  platformVersion = platformTools.GetPlatformVersion();
			closeAppAfterPush = false;
		}

		/// <summary>
		/// Unlike OnResume, this path does not check IgnoreLifecycle.
		/// </summary>
		protected override void OnStart()
		{
		  Logger.Log("lifecycle, OnStart");
			OnResumeInternal();
		}

		protected override void OnSleep()
		{
			  if (IgnoreLifecycle)
			  {
			    Logger.Log("lifecycle, OnSleep, ignoring");
			    return;
			  }

			  Logger.Log("lifecycle, OnSleep");
			IsInForeground = false;
			// On iOS the PIN page's disappearing hook is called here, and its appearing hook is
			// called 200 ms after resume.
			if (platform == "ios")
			{
			  CurrentPinPage.CallOnDisappearingIfCurrentPage();
			}
			com.alrilix.tokencontroller.TokenController.getInstance().onSleep();
			com.alrilix.tokencontroller.TokenController.getInstance().lockIfNeeded(false);
			com.alrilix.tokencontroller.TokenController.getInstance().timerOnPause();
		}

		protected override void OnResume()
		{
		  if (IgnoreLifecycle)
		  {
		    Logger.Log("lifecycle, OnResume, ignoring");
		    return;
		  }

		  Logger.Log("lifecycle, OnResume");
			  OnResumeInternal();
		}

	  public void OnFocused()
	  {
	    CancelAutoActivation();
	  }

		private void OnResumeInternal()
		{
			IsInForeground = true;
			com.alrilix.tokencontroller.TokenController.getInstance().timerOnResume();

			// With loaded, PIN-protected storage, the controller runs its unlock callback on every
			// return to the foreground.
			if (SecureStorage.getInstance().isLoaded() && SecureStorage.getInstance().getPinRequired())
			{
				  com.alrilix.tokencontroller.TokenController.getInstance().doCallback(TokenController.CALLBACK_UNLOCK);
			}


			CancelAutoActivation();

			if (platform == "ios")
			{
			  Task.Run(async () => {
			    await Task.Delay(200);
			    CurrentPinPage.CallOnAppearingIfCurrentPage();
			  });
			}
		}

    /// <summary>
    /// Does nothing unless a wait is pending, so repeated resume and focus events start the
    /// controller only once.
    /// </summary>
    private void CancelAutoActivation()
		{
		  if (waitingForAutoActivation)
		  {
		    waitingForAutoActivation = false;
		    com.alrilix.tokencontroller.TokenController.getInstance().startNormally();
		  }
    }

		/// <summary>
		/// Reinitialises the controller with a new ViewAdapter over the shared navPage on every
		/// call.
		/// </summary>
		private void InitUI()
		{
			com.alrilix.tokencontroller.TokenController.getInstance().closeDialogs();

			if (navPage == null)
			{
				navPage = new ALRILIXNavigationPage(new HomePageViewModel(null));
			}

			com.alrilix.tokencontroller.TokenController.getInstance().initialise(new ViewAdapter(navPage));
			com.alrilix.tokencontroller.TokenController.getInstance().setPlatformInfo(platform, platformVersion);
		}

		public static void SetPushData(string _notificationId)
	  {
			notificationId = _notificationId;
			Logger.Log("push, notificationId set");
	    StorePushData();
		}

	  public static void StorePushData()
	  {
	    com.alrilix.tokencontroller.TokenController.getInstance().setPlatformInfo(platform, platformVersion);
	    if (notificationId != null)
	    {
	      com.alrilix.tokencontroller.TokenController.getInstance().setNotificationId(notificationId);
      }
	  }

		public void HandleStartup_Temporary()
		{
		  Logger.Log("startup, Temporary");
			InitUI();
			MainPage = navPage;
		}

		public void HandleStartup_WithoutUrl()
		{
		  Logger.Log("startup, WithoutUrl");
		  // Cleared so that a wait left from an earlier startup cannot trigger a normal start on
		  // resume.
		  waitingForAutoActivation = false;
			InitUI();

			// The main page is shown only once the EULA callback fires.
			Eula.HandleEula(() =>
			{
				MainPage = navPage;
				ShowStorageConversionError();
				HandleStartup_WithoutUrl_AfterEula(false);
			});
	  }

		void HandleStartup_WithoutUrl_AfterEula(bool retryAutoActivation)
		{
			// With a push confirmation page on top, storage is only auto-unlocked and no normal
			// start happens, so that page stays in place.
			if (navPage.Navigation.NavigationStack.Count > 0 &&
			    navPage.Navigation.NavigationStack[navPage.Navigation.NavigationStack.Count - 1] is ConfirmPtaPage)
			{
				AutoUnlockStorageIfNeeded();
				return;
			}

			if (TokenController.getInstance().isActivated())
			{
				TokenController.getInstance().startNormally();
				return;
			}

			// retryAutoActivation is true only when this is reached from the auto-activation URL
			// itself.
			activate_handleDynamicLinks(retryAutoActivation);
		}

		public bool HandleStartup_OpenUrl(string activationUrl)
	  {
	    Logger.Log("startup, OpenUrl");
	    waitingForAutoActivation = false;
			InitUI();

			Eula.HandleEula(() =>
			{
				MainPage = navPage;
				ShowStorageConversionError();
				HandleStartup_OpenUrl_AfterEula(activationUrl);
			});

			return true;
		}

		void HandleStartup_OpenUrl_AfterEula(string activationUrl)
		{
			// A URL equal to the platform's auto-activation URL counts as an auto-activation
			// retry; by string equality a null URL also matches when the platform has none.
			if (activationUrl == PlatformTools.Get().GetAutoActivationUrlOrNull())
		  {
		    HandleStartup_WithoutUrl_AfterEula(true);
		  }
		  else
		  {
		    // Runs after the controller has started, on the main thread: the text is first tried
		    // as an external token, then as an activation URL.
		    com.alrilix.tokencontroller.TokenController.getInstance().setActionAfterStart(() => Device.BeginInvokeOnMainThread(() =>
			  {
			    if (TryAddExternalToken(activationUrl))
			      return;

			    if (activationUrl != null)
			    {
			      try
			      {
			        completeActivation(activationUrl);
			      }
			      catch (Exception e)
			      {
			        // Non-200 answers in translateToActivationUrl throw a plain Exception, so they
			        // get the bad-link message.
			        if (e is HTTPException)
			        {
			          TokenController.getInstance().showError(Translation.t(NetworkStateUtil.networkLoginNotCompleted() ? "ERROR_NETWORK_LOGIN_NOT_COMPLETED" : "ERROR_NETWORK_PROBLEM"), nameof(completeActivation), TokenController.CALLBACK_STARTUP);
			        }
			        else
			        {
			          TokenController.getInstance().showError(Translation.t("MESSAGE_BAD_LINK"), nameof(completeActivation), TokenController.CALLBACK_STARTUP);
			        }
			      }
			    }
			  }));
			  TokenController.getInstance().startNormally();
			}
		}

		public void HandleInAppPush(string message, string keyHandle, bool appActiveBefore, bool appActivatedWhilePushHandling)
		{
			Logger.Log("push, HandleInAppPush");
			appActivatedWhilePushHandling = true;
			closeAppAfterPush = !appActiveBefore && appActivatedWhilePushHandling;

			TokenController controller = TokenController.getInstance();
			controller.setPushAuthData(message, keyHandle, false);

			bool pinRequired = com.alrilix.tokenlib.storage.SecureStorage.getInstance().getPinRequired();
			bool locked = com.alrilix.tokenlib.storage.SecureStorage.getInstance().isLocked();
			// Locked PIN storage is unlocked first, with ApprovePushAuth as the follow-up;
			// otherwise the confirmation opens directly.
			if (pinRequired && locked)
			{
				controller.unlock(OnUnlockCommand.ApprovePushAuth);
			}
			else
			{
				controller.ConfirmPta(message, keyHandle, !appActiveBefore);
			}
		}

		public static void HandlePushApprove(string message, string keyHandle, bool appActiveBefore, bool appActivatedWhilePushHandling)
		{
			Logger.Log("push, HandlePushApprove");

			IPlatformTools platformTools = PlatformTools.Get();

			// Before the EULA is accepted, only the push configuration is updated and nothing is
			// approved.
			if (new EulaCommon(platformTools.GetRootPath()).ShouldShowEula())
			{
				platformTools.GetPushConfig().Update();
				return;
			}

			bool pinRequired = com.alrilix.tokenlib.storage.SecureStorage.getInstance().getPinRequired();
			bool locked = com.alrilix.tokenlib.storage.SecureStorage.getInstance().isLocked();

			if (pinRequired && locked)
			{
				// Forcing the flag true makes closeAppAfterPush equal !appActiveBefore for locked
				// PIN storage.
				appActivatedWhilePushHandling = true;
			}

			closeAppAfterPush = !appActiveBefore && appActivatedWhilePushHandling;

			// An unknown key handle drops the push, closing the app first when closeAppAfterPush
			// is set.
			if (!com.alrilix.tokenlib.storage.SecureStorage.getInstance().tokenExists(keyHandle))
			{
				if (closeAppAfterPush)
				{
					platformTools.CloseApp();
				}
				return;
			}

			TokenController controller = TokenController.getInstance();

			if (pinRequired)
			{
				if (locked)
				{
					Logger.Log("push, unlock first");
					controller.setPushAuthData(message, keyHandle, true);
					controller.unlock(OnUnlockCommand.ApprovePushAuth);
					return;
				}
				else
				{
					PtaChallengeData data = new PtaChallengeData();
					data.load(message, keyHandle, true, null);

					// When needApproveIP is set, the user confirms on the PTA page instead of
					// getting an automatic signature.
					if (data.needApproveIP)
					{
						Logger.Log("push, IP approval needed");
						controller.setPushAuthData(message, keyHandle, true);
						controller.ConfirmPta(message, keyHandle, !appActiveBefore);
						return;
					}
				}
			}

			// Reached when no PIN is required, or when storage is unlocked and no IP approval is
			// needed; the challenge is then signed directly.
			Logger.Log("push, unlock / IP approval not needed");
			AutoUnlockStorageIfNeeded();
			controller.sign(message, keyHandle, true);
		}

		public static void HandlePushReject(string message, string keyHandle, bool appActiveBefore, bool appActivatedWhilePushHandling)
		{
			Logger.Log("push, HandlePushReject");

			IPlatformTools platformTools = PlatformTools.Get();

			if (new EulaCommon(platformTools.GetRootPath()).ShouldShowEula())
			{
				PlatformTools.Get().GetPushConfig().Update();
				return;
			}

			// A toast failure is logged and swallowed, so it does not escape the reject handler.
			try
			{
        platformTools.ShowToast(Translation.t("PTA_SENDING_REJECTED"), false, false);
			}
			catch (Exception e)
			{
				Logger.Log("error, Unable to display push reject toast, skipping, " + e);
			}
		}

		private static string translateToActivationUrl(string activationUriWithoutScheme)
		{
			try
			{
				string path = "https://" + activationUriWithoutScheme.Split('/').First() + Theme.getInstance().getString("URL_CONVERSION_URL_PATH")
					+ activationUriWithoutScheme.Split('/').Last();
				HTTPResponse response = com.alrilix.port.Platform.getPort().getHTTPClient().doGet(path);
				if (response.code == HTTPResponse.HTTP_OK)
				{
					return response.body.ToString();
				}

				Logger.LogImportant(nameof(translateToActivationUrl), "Invalid HTTP response: " + response.code);
				throw new Exception();
			}
			catch (Exception ex)
			{
				Logger.LogImportant(nameof(translateToActivationUrl), ex.Message);
				throw;
			}
		}

		/// <summary>
		/// Resolves the config URL: http(s) links go through translateToActivationUrl over the
		/// network, links with the theme's custom schemes get https in place of the scheme, and
		/// anything else goes to getNewConfig unchanged.
		/// </summary>
		public static void completeActivation(string receivedUrl)
		{
			receivedUrl = receivedUrl.Trim();
			string url = null;

			if (url == null)
			{
				foreach (string webScheme in new string[]{"https", "http"})
				{
					string scheme = webScheme + "://";
					if (receivedUrl.ToLowerInvariant().StartsWith(scheme))
					{
						url = translateToActivationUrl(receivedUrl.Substring(scheme.Length));
						break;
					}
				}
			}

			if (url == null)
			{
				Theme theme = Theme.getInstance();

				foreach (string customScheme in new string[]{theme.getString("URL_SCHEME"), theme.getString("URL_SCHEME2")})
				{
					string scheme = customScheme + "://";
					
					if (receivedUrl.ToLowerInvariant().StartsWith(scheme))
					{
						url = "https://" + receivedUrl.Substring(scheme.Length);
						break;
					}
				}
			}

			if (url == null)
			{
				url = receivedUrl;
			}

			TokenController.getInstance().getNewConfig(url);
		}

		/// <summary>
		/// Any conversion failure returns false, so the caller tries the text as an activation URL;
		/// a success is fed to the controller as if it were a 200 HTTP answer.
		/// </summary>
		private bool TryAddExternalToken(string text)
		{
			string command;
			try
			{
				command = com.alrilix.tokenlib.commands.ThirdPartyCommands.GAUrlToAlrilixCommand(text);
			}
			catch (Exception)
			{
			  return false;
			}

			TokenController.getInstance().getURLSucceeded(new HTTPResponse(HTTPResponse.HTTP_OK, command), null);
			return true;
		}

		/// <summary>
		/// Without an auto-activation URL the controller starts at once; otherwise the decision
		/// runs on the main thread.
		/// </summary>
		private void activate_handleDynamicLinks(bool retryAutoActivation)
		{
		  IPlatformTools platformTools = PlatformTools.Get();
		  String url = platformTools.GetAutoActivationUrlOrNull();

		  if (url != null)
		  {
		    Task.Factory.StartNew(() =>
		    {
		      Device.BeginInvokeOnMainThread(() =>
		      {
		        waitingForAutoActivation = false;

            // Platforms with Firebase Dynamic Links skip opening the link and start normally.
            if (!platformTools.SupportsFirebaseDynamicLinks())
            {
              bool firstTime = false;
              bool repeatedRequest = false;

              // A retry reopens the link when either opening method exists. Otherwise the
              // persisted AutoActivationOpened value allows one automatic open: a stored 0 opens
              // the link and writes 1, and a stored 1 goes straight to the normal start.
              if (retryAutoActivation && (platformTools.SupportsOpenUri_InDefaultBrowser() || platformTools.SupportsOpenUri_WithoutThisAppHandler()))
              {
                repeatedRequest = true;
              }
              else
              {
                string key = "AutoActivationOpened";
                AppPropertyStore store = new AppPropertyStore(platformTools.GetRootPath());
                int opened = store.GetInt(key, 0);
                if (opened == 0)
                {
                  firstTime = true;
                  store.SetInt(key, 1);
                  store.Save();
                }
              }

              if (firstTime || repeatedRequest)
              {
                try
                {
                  // A first open prefers OpenUri_WithoutThisAppHandler and falls back to
                  // Device.OpenUri; a retry prefers the default browser.
                  if (firstTime)
                  {
                    if (platformTools.SupportsOpenUri_WithoutThisAppHandler())
                    {
                      platformTools.OpenUri_WithoutThisAppHandler(url);
                    } else
                    {
                      Device.OpenUri(new Uri(url));
                    }
                  }

                  if (repeatedRequest)
                  {
                    if (platformTools.SupportsOpenUri_InDefaultBrowser())
                    {
                      platformTools.OpenUri_InDefaultBrowser(url);
                    }
                    else
                    {
                      platformTools.OpenUri_WithoutThisAppHandler(url);
                    }
                  }

                  // Only a successful open sets the wait, which skips the normal start below until
                  // resume or focus.
                  waitingForAutoActivation = true;
                }
                catch (Exception ex)
                {
                  // On failure an error is shown, and no normal start follows from here.
                  TokenController.getInstance().showError(Translation.t("ERROR_OPENING_ACTIVATING_LINK"), nameof(activate_handleDynamicLinks), TokenController.CALLBACK_STARTUP);
                  Logger.Log("error, Cannot open the default browser, " + ex);
                  return;
                }
              }
            }

            if (!waitingForAutoActivation)
            {
              TokenController.getInstance().startNormally();
            }
          });
        });
		  }
			else
			{
				TokenController.getInstance().startNormally();
      }
		}

		/// <summary>
		/// Closes the app on the main thread, and only when the last push handler set
		/// closeAppAfterPush.
		/// </summary>
		public void FinishPush()
	  {
	    Logger.Log("push, FinishPush, " + (closeAppAfterPush ? "closing app" : "not closing app"));
      if (closeAppAfterPush)
		  {
		    Device.BeginInvokeOnMainThread(() =>
		    {
		      PlatformTools.Get().CloseApp();
		    });
		  }
		}

	  /// <summary>
	  /// Unlocks only storage that is loaded, locked and not PIN-protected; in any other state it
	  /// does nothing.
	  /// </summary>
	  private static void AutoUnlockStorageIfNeeded()
	  {
	    if (com.alrilix.tokenlib.storage.SecureStorage.getInstance().isLoaded()
	        && com.alrilix.tokenlib.storage.SecureStorage.getInstance().isLocked()
	        && !com.alrilix.tokenlib.storage.SecureStorage.getInstance().getPinRequired())
	    {
	      com.alrilix.tokenlib.storage.SecureStorage.getInstance().unlock("");
	    }
	  }

		private void ShowStorageConversionError()
		{
		  // Cleared after showing, so the migration notice appears only once even over several
		  // startups.
		  if (XPortInitialization.storageConversionWasError)
		  {
		    TokenController.getInstance().showNotification(Translation.t("TOKEN_MIGRATION_MESSAGE"), Translation.t("TOKEN_MIGRATION_TITLE"), TokenController.CALLBACK_NOTHING);
		    XPortInitialization.storageConversionWasError = false;
		  }
    }
	}
}
