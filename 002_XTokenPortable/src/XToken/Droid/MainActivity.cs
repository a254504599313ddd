/*
 * Android entry activity that starts the shared Forms app and routes incoming links and push
 * notifications to it. OnCreate sets up the window and libraries, creates the App, and either
 * hands it a launch URL through ProcessUrl or calls its no-URL startup before loading it. It then
 * handles any push extras and asks Firebase Dynamic Links to resolve the intent. Later intents
 * arrive through OnNewIntent and take the same routes. The static lastProcessedUrl is shared by
 * ProcessUrl and the dynamic-link listener so a URL is not opened twice in a row, and intents
 * replayed from recent-apps history are skipped.
 */
using System;
using Firebase.DynamicLinks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Plugin.CurrentActivity;
using Android.Views;
using Android.Gms.Extensions;
using com.alrilix.tokenlib.config;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using TokenLib;
using XTokenPortable;

namespace XToken.Droid
{
    /// <summary>
    /// Single-instance launch mode sends later links and pushes to OnNewIntent on the running
    /// activity. The intent filters accept https links under /p/ on two hosts, plus the esetesa and
    /// otpauth schemes.
    /// </summary>
    [Activity(
        Label = "@string/app_name",
        Icon = "@mipmap/ic_alrilix",
        RoundIcon = "@mipmap/ic_alrilix_round",
        Theme = "@style/MainTheme",
        MainLauncher = true,
        ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation,
        ScreenOrientation = ScreenOrientation.Portrait,
        LaunchMode = LaunchMode.SingleInstance)]
    [IntentFilter(
     new[] { Android.Content.Intent.ActionView }
    , DataScheme = "https"
    , DataHost = "m.token.example"
    , DataPathPrefix = "/p/"
    , AutoVerify = true
    , Categories = new[] { Android.Content.Intent.CategoryBrowsable, Android.Content.Intent.CategoryDefault })]
    [IntentFilter(
    new[] { Android.Content.Intent.ActionView }
    , DataScheme = "https"
    , DataHost = "m.token-beta.example"
    , DataPathPrefix = "/p/"
    , AutoVerify = true
    , Categories = new[] { Android.Content.Intent.CategoryBrowsable, Android.Content.Intent.CategoryDefault })]
    [IntentFilter(
     new[] { Android.Content.Intent.ActionView }
    , DataScheme = "esetesa"
    , Categories = new[] { Android.Content.Intent.CategoryBrowsable, Android.Content.Intent.CategoryDefault })]
    [IntentFilter(
    new[] { Android.Content.Intent.ActionView }
    , DataScheme = "otpauth"
    , Categories = new[] { Android.Content.Intent.CategoryBrowsable, Android.Content.Intent.CategoryDefault })]
    public class MainActivity : FormsAppCompatActivity
    {
        // Created in OnCreate. OnResume, the permission handler and both listeners use it, so they
        // rely on OnCreate having run first.
        private XTokenPortable.App _app;
        // Static, so it outlives the activity instance. If a recreated activity receives the same
        // URL again, ProcessUrl returns false and the app starts without a URL.
        private static string lastProcessedUrl;
        // True from OnCreate until OnDestroy, and read through IsValid.
        private bool valid;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            valid = true;

            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop) {
                Window.SetStatusBarColor(ThemeHelper.getInstance().SystemBarBackgroundColor.ToAndroid());
            }

            // The secure flag keeps the window out of screenshots and the recent-apps thumbnail.
            Window.SetFlags(WindowManagerFlags.Secure, WindowManagerFlags.Secure);

            ToolbarResource = Resource.Layout.toolbar;
            TabLayoutResource = Resource.Layout.tabs;

            CrossCurrentActivity.Current.Init(this, bundle);

            Forms.Init(this, bundle);
            ZXing.Net.Mobile.Forms.Android.Platform.Init();
            _app = new XTokenPortable.App();

            // The startup path, with or without a URL, is chosen on _app before LoadApplication
            // shows it.
            if (!ProcessUrl()) {
                _app.HandleStartup_WithoutUrl();
            }

            LoadApplication(_app);

            // The push context is set before ProcessPush, which may act on the launch intent's
            // extras.
            XToken.Droid.Push.Availability.SetContext(this.ApplicationContext);
            ProcessPush();

            //load dynamic links
            FirebaseDynamicLinks.Instance.GetDynamicLink(this.Intent)
                                .AddOnSuccessListener(new AppInvitationSuccessListener(_app))
                                .AddOnFailureListener(new AppInvitationFailureListener());

            if (Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat)
            {
                // Forces a left-to-right layout of the content view, even under right-to-left
                // locales.
                FindViewById(Android.Resource.Id.Content).LayoutDirection = LayoutDirection.Ltr;
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions,
            [Android.Runtime.GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            // Only the first grant result is checked. An empty array, as from a cancelled request,
            // does nothing.
            if (grantResults.Length > 0) {
                if (grantResults[0] == Permission.Granted) {
                    // For request code 995, ZXing gets the result and then a scan page is pushed
                    // on the main thread. Other granted codes only pass the result to ZXing.
                    if (requestCode == 995) {
                        ZXing.Net.Mobile.Android.PermissionsHandler.OnRequestPermissionsResult(requestCode, permissions, grantResults);
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            var scanPage = new CustomScanPage(new CustomScanPageViewModel());
                            _app.MainPage.Navigation.PushAsync(scanPage);
                        });
                    } else {
                        ZXing.Net.Mobile.Android.PermissionsHandler.OnRequestPermissionsResult(requestCode, permissions, grantResults);
                    }
                } else {
                    (_app.MainPage as ALRILIXNavigationPage).DisplayAlert(Translation.t("TITLE_CAMERA_PERMISSIONS"), Translation.t("MESSAGE_CAMERA_PERMISSIONS"), Translation.t("MENU_OK"));
                }
            }
        }


        protected override void OnDestroy()
        {
            base.OnDestroy();

            valid = false;
        }

        public bool IsValid() {
            return valid;
        }

        protected override void OnResume()
        {
            base.OnResume();
            _app.OnFocused();
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        // Receives the asynchronous Firebase lookup started in OnCreate or OnNewIntent and opens
        // the resolved link in the app.
        internal class AppInvitationSuccessListener : Java.Lang.Object, Android.Gms.Tasks.IOnSuccessListener
        {
            private XTokenPortable.App _app;

            public AppInvitationSuccessListener(XTokenPortable.App app)
            {
                _app = app;
            }

            public void OnSuccess(Java.Lang.Object result)
            {
                // A null result means the intent held no dynamic link. A result of another type
                // gives a null deepLink and also ends here.
                if (result != null)
                {
                    Android.Net.Uri deepLink = ((result as PendingDynamicLinkData)?.Link);
                    Logger.Log("invitation, pending dynamic link");
                    if (deepLink == null)
                    {
                        return;
                    }

                    string url = deepLink.ToString();
                    if (url == MainActivity.lastProcessedUrl)
                    {
                        Logger.Log("invitation, link was already processed");
                        return;
                    }
                    // The URL is recorded before it is opened, so a second delivery of the same
                    // link, whether here or in ProcessUrl, is ignored.
                    MainActivity.lastProcessedUrl = url;

                    _app.HandleStartup_OpenUrl(url);
                }
            }
        }

        internal class AppInvitationFailureListener : Java.Lang.Object, Android.Gms.Tasks.IOnFailureListener
        {
            public void OnFailure(Java.Lang.Exception e)
            {
                Logger.LogImportant("AndroidAppLinks Failure", e.Message);
            }
        }

        protected override void OnNewIntent(Android.Content.Intent intent)
        {
            base.OnNewIntent(intent);
            // Replacing Intent makes ProcessUrl, ProcessPush and IsReusingIntent read the new
            // intent rather than the one that launched the activity.
            this.Intent = intent;

            if (this.Intent.Data == null) {
                ProcessPush();
            } else {
                // Intents carrying data and naming this package go through Firebase; any other
                // intent with data is parsed directly. The ProcessUrl result is ignored here
                // because the app is already loaded.
                if (this.Intent.Package == "com.solveren.alrilix") {
                    //process deeplinks using Firebase.DynamicLinks
                    FirebaseDynamicLinks.Instance.GetDynamicLink(this.Intent)
                                    .AddOnSuccessListener(new AppInvitationSuccessListener(_app))
                                    .AddOnFailureListener(new AppInvitationFailureListener());
                } else {
                    ProcessUrl();
                }
            }
        }

        // Returns true only when a new URL was handed to the app. For example, a first otpauth URL
        // is opened and returns true, while the same URL delivered again returns false. The scheme
        // test is a plain prefix match on the whole string.
        private bool ProcessUrl()
        {
            if (IsReusingIntent()) {
                return false;
            }

            if (this.Intent.Data != null) {
                string url = this.Intent.Data.ToString();
                if (url == lastProcessedUrl) {
                    Logger.Log("processUrl, link was already processed");
                    return false;
                }
                lastProcessedUrl = url;

                if (url.StartsWith("esetesa") ||
                    url.StartsWith("https") ||
                    url.StartsWith("otpauth")) {
                    _app.HandleStartup_OpenUrl(url);
                    return true;
                }
            }
            return false;
        }

        private void ProcessPush()
        {
            if (IsReusingIntent()) {
                return;
            }

            // Extras that are not a push are ignored.
            if (Push.ProcessPushNotification.IsPush(this.Intent.Extras)) {
                XToken.Droid.Push.ProcessPushNotification.Process(this.Intent.Extras, this.ApplicationContext);
            }
        }

        private bool IsReusingIntent()
        {
            // LaunchedFromHistory marks a relaunch from recent apps, which carries the old data
            // and extras. Replaying them would repeat an earlier link or push.
            return (this.Intent.Flags & ActivityFlags.LaunchedFromHistory) == ActivityFlags.LaunchedFromHistory;
        }
    }
}
