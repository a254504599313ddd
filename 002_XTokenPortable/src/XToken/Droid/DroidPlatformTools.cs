/*
 * Implements the portable layer's platform interface for Android and registers it through the
 * forms dependency service. Most members are thin wrappers over Android services reached through
 * the application context. Anything that shows UI, such as dialogs, closing the app, camera
 * permission and snackbars, goes through the activity held by CrossCurrentActivity, which the
 * application's lifecycle callbacks keep up to date. Several capabilities are answered with
 * constants or empty bodies: licenses, background tasks, culture and default-browser opening.
 * OpenUri_InDefaultBrowser throws, which matches its Supports method returning false.
 */
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Widget;
using com.alrilix.port;
using com.alrilix.tokenlib.config;
using Google.Android.Material.Snackbar;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using TokenLib;
using TokenLib.Standard;
using XToken.Droid.AndroidStorage;
using XToken.Droid.Biometrics;
using XToken.Droid.Push;
using XTokenPortable;
using XTokenShared;
using Exception = Java.Lang.Exception;
using File = System.IO.File;
using Process = System.Diagnostics.Process;
using Runtime = Java.Lang.Runtime;

[assembly: Xamarin.Forms.Dependency(typeof(XToken.Droid.DroidPlatformTools))]

namespace XToken.Droid
{
    public class DroidPlatformTools : IPlatformTools
    {
        public bool IsGuiValid()
        {
            // Requires exactly the MainActivity type, not a subclass, and then asks that activity
            // whether it is valid; && ensures the cast only runs when the type matches.
            return Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.GetType() == typeof(MainActivity)
                   && ((MainActivity)Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity).IsValid();
        }

        public void CloseApp()
        {
            var activity = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity;
            // From Lollipop on, FinishAndRemoveTask also removes the task from recent apps; older
            // versions only finish the current activity.
            if(Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                activity.FinishAndRemoveTask();
            } else
            {
                activity.Finish();
            }
        }

        public void CopyToClipboard(string label, string text)
        {
            // Stores a labelled plain-text clip; SetTextToClipboard below sets the text without a
            // label.
            var clipboardManager = (ClipboardManager)Application.Context.GetSystemService(Context.ClipboardService);
            var clip = ClipData.NewPlainText(label, text);
            clipboardManager.PrimaryClip = clip;
        }

        public void ShareText(string label, string text)
        {
            var sendIntent = new Intent();
            sendIntent.SetAction(Intent.ActionSend);
            sendIntent.PutExtra(Intent.ExtraText, text);
            sendIntent.SetType("text/plain");
            // NewTask is needed because the activity is started from the application context, not
            // from an activity; the label argument is not put into the intent.
            sendIntent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.NewTask);
            Application.Context.StartActivity(sendIntent);
        }

        public string GetPlatform()
        {
            return "xandroid";
        }

        public string GetPlatformVersion()
        {
            return Build.VERSION.Release;
        }

        public bool SupportsPush_Platform()
        {
            return true;
        }

        public bool? SupportsPush_SystemVersion()
        {
            return true;
        }

        public bool? SupportsPush_ContainsApi()
        {
            return Availability.PlayServicesAvailable();
        }

        public string Resolve_OrNull(string hostName)
        {
            try
            {
                System.Net.IPHostEntry hostData = System.Net.Dns.GetHostEntry(hostName);
                if (hostData == null)
                    return null;
                return String.Format("{0} -> {1}; {2}", hostData.HostName, String.Join(", ", hostData.AddressList.Select(ip => ip.ToString())), String.Join(", ", hostData.Aliases));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only ever returns true or false, never null: false covers a timeout, a non-success
        /// status and any exception.
        /// </summary>
        public bool? CanPing(string hostName)
        {
            try
            {
                // .NET standard 1.6 nepodporuje System.Net.NetworkInformation.Ping.SendPingAsync preto komplikovany cesty
                // https://github.com/dotnet/standard/tree/701d13c7dea1637ce45c7b6b07dfafc37d0aedaf/netstandard1.6#semantic-and-runtime-fork
                // https://github.com/dotnet/designs/blob/master/accepted/netstandard-1.6-canonical.md

                Ping ping = new Ping();

                // 10 seconds, or 10,000 ms, serves both as the ping timeout and as the longest
                // wait for the worker thread.
                int timeoutMillis = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

                PingReply res = null;
                object resLock = new object();

                // The send runs on its own thread so this method can stop waiting after the join
                // timeout; the lock makes the reply written there visible to this thread.
                var pingThread = new Java.Lang.Thread(() =>
                {
                    // Ping.send nema Interrupt(), preto v threade a nasledne ho preroosujeme
                    try
                    {
                        var reply = ping.Send(hostName, timeoutMillis);
                        lock (resLock)
                        {
                            res = reply;
                        }
                    }
                    catch { }
                });
                pingThread.Start();
                // Waits at most the timeout; a reply that arrives after this point is ignored by
                // this call.
                pingThread.Join(timeoutMillis);

                // AbortThreadBeforeFinallyBlocks? nedostupne
                // Inak skoro urcite prejde i tu (ak bol abort z exceptionu, a nie return)
                // Inak ak by spustil finally blok, tak nabehnutie AbortThreadBeforeFinallyBlocks by failovalo (exception)
                pingThread.Interrupt();

                lock (resLock)
                {
                    // A null result covers both a timeout and an exception inside the worker
                    // thread, which its empty catch swallows.
                    if (res == null)
                        return false; // nemame result ani exception - timeout (ci null reference exception)
                    else if (res.Status != IPStatus.Success)
                        return false; // je vysledok, ale negat - error
                }

                return true; // ping vykonany a ma success result
            }
            catch
            {
                // nepodarilo sa ani dostat do bodu kedy by sa mohol volat ping
                return false;
            }
        }

        public void Log(string message)
        {
            // Logs at debug level under one fixed tag, so all of the app's messages can be
            // filtered together in logcat.
            Android.Util.Log.Debug("com.solveren.alrilix", message);
        }

        public string CaptureSystemLog()
        {
            try
            {
                // logcat -d dumps the current buffer and exits, so ReadToEnd finishes; any failure
                // to run it or read it returns null.
                using (var reader = new StreamReader(Java.Lang.Runtime.GetRuntime().Exec("logcat -d").InputStream))
                {
                    return reader.ReadToEnd();
                }
            }
            catch
            {
                return null;
            }
        }

        public string GetAutoActivationUrlOrNull()
        {
            return com.alrilix.tokenlib.config.Theme.getInstance().getString("AUTO_ACTIVATION_URL_ANDROID");
        }

        public string GetCurrentOsLanguage()
        {
            try
            {
                int i = 0;
                Java.Lang.StringBuilder builder = new Java.Lang.StringBuilder();
                // Reads locales by index until Get returns null and joins them in preference order
                // with semicolons, for example "en_US;sk_SK". If LocaleList fails, either the Java
                // or the .NET exception falls back to the .NET UI culture name, such as "en-US".
                while (Android.OS.LocaleList.Default.Get(i) != null)
                {
                    if (i > 0)
                    {
                        builder.Append(";");
                    }

                    builder.Append(Android.OS.LocaleList.Default.Get(i));
                    i++;
                }

                return builder.ToString();
            }
            catch (Exception)
            {
                return CultureInfo.CurrentUICulture.Name;
            }
            catch (System.Exception)
            {
                return CultureInfo.CurrentUICulture.Name;
            }
        }

        // vymenilo lokalizaciu
        public void SetCulture(string newCultureInfo)
        {

        }

        public string GetFormattedDateTime(long timeInEpoch)
        {
            // The input is in epoch seconds, while Java Date takes milliseconds, so 1,000 becomes
            // 1,000,000.
            long epochMillis = timeInEpoch * 1000L;

            Java.Text.DateFormat dateFormat = Android.Text.Format.DateFormat.GetDateFormat(Application.Context);
            Java.Text.DateFormat timeFormat = Android.Text.Format.DateFormat.GetTimeFormat(Application.Context);
            using(var date = new Java.Util.Date(epochMillis))
            {
                var timeStr = timeFormat.Format(date);
                // Date and time are each formatted by the device's locale and 12/24-hour setting,
                // then joined with one space.
                return dateFormat.Format(date) + " " + timeStr;
            }
        }

        public void ShowToast(string text, bool durationLong, bool showIniOS = false)
        {
            // ! toast dlhej dlzky sa 2sekundy nemusia zobrazit a hned zmizne, islo by napr z threadu
            new Handler(Looper.MainLooper).Post(() =>
            {
                Toast.MakeText(Application.Context, text, durationLong ? ToastLength.Long : ToastLength.Short).Show();
            });
        }

        public IStorageProviderSource CreateStorageProviderSource()
        {
            // Stored data goes into files under GetRootPath.
            return new StorageProviderSource_File(GetRootPath());
        }

        public Func<HTTPClientInterface> CreateHttpClientFactory()
        {
            // Each call of the returned factory builds a new DefaultHttpClient, so callers do not
            // share a client.
            return () =>
            {
                return new DefaultHttpClient();
            };
        }

        public IStorageConverter GetStorageConverter()
        {
            return new AndroidStorageConverter();
        }

        public IPushConfig GetPushConfig()
        {
            return new DroidPushConfig();
        }

        public string GetPlatformLicensesName()
        {
            return null; // nepodporuje
        }

        public string GetPlatformLicensesText()
        {
            return null; // nepodporuje
        }

        // pri testoch na simulatore sme jednoducho nenasli rozumny konstantny pocet pokusov
        public int UncountedSingleClicksInDoubleClick()
        {
            return 0;
        }

        public string CheckPushNotificationsAvailableWarning()
        {
            // An empty string means no warning; otherwise it returns the translated warning about
            // missing Google Play services.
            return Availability.PlayServicesAvailable() ? "" : Translation.t("WARNING_GOOGLE_PLAY_SERVICES_UNAVAILABLE");
        }

        public bool SupportsFirebaseDynamicLinks()
        {
            // Requires both KitKat or newer and Play services.
            return Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat && Availability.PlayServicesAvailable();
        }

        public bool SupportsOpenUri_WithoutThisAppHandler()
        {
            return true;
        }

        public void OpenUri_WithoutThisAppHandler(string uri)
        {
            var originalIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(uri));
            // Lists every activity that can view the URI, this app's own included; the loop below
            // leaves this app out.
            IList<Android.Content.PM.ResolveInfo> resInfo = Application.Context.PackageManager.QueryIntentActivities(originalIntent, 0);

            List<Intent> targetedShareIntents = new List<Intent>(resInfo.Count);

            foreach (var resolveInfo in resInfo)
            {
                string packageName = resolveInfo.ActivityInfo.ApplicationInfo.PackageName;
                if (packageName != Application.Context.PackageName)
                {
                    // Each target gets its own explicit intent pinned to that package and
                    // activity, so the chooser cannot route back into this app.
                    Intent cloneIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(uri));
                    var component = new ComponentName(packageName, resolveInfo.ActivityInfo.Name);
                    cloneIntent.SetComponent(component);
                    cloneIntent.SetPackage(packageName);

                    targetedShareIntents.Add(cloneIntent);
                }
            }

            // If only this app can open the URI, the list is empty and an exception is thrown
            // instead of showing an empty chooser.
            if (targetedShareIntents.Count == 0)
                throw new System.Exception("Unable to find activity to open URL");

            // The chooser takes one base intent plus the rest as initial intents. With handlers A,
            // B and C, none of them this app, A becomes the base and B and C go into the extra, so
            // all three are offered.
            var chooserIntent = Intent.CreateChooser(targetedShareIntents[0], Translation.t("CONTINUE_ACTIVATION_USING"));
            targetedShareIntents.RemoveAt(0);

            chooserIntent.PutExtra(Intent.ExtraInitialIntents, targetedShareIntents.ToArray());
            chooserIntent.AddFlags(ActivityFlags.NewTask);
            Application.Context.StartActivity(chooserIntent);
        }

        public bool SupportsOpenUri_InDefaultBrowser()
        {
            return false;
        }

        public void OpenUri_InDefaultBrowser(string uri)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds the dialog on the current activity. Each button dismisses it before calling back,
        /// and closing it by back press or an outside touch reports false, the same as the cancel
        /// button.
        /// </summary>
        public DialogDismiss ShowDialog(string title, string message, string accept, string cancel, Action<bool> callback)
        {
            var activity = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity;
            AlertDialog alert = new AlertDialog.Builder(activity).Create();
            alert.SetTitle(title);
            alert.SetMessage(message);

            var dialogDismiss = new DialogDismiss(alert.Dismiss);

            alert.SetButton((int)DialogButtonType.Positive, accept, (o, args) => {
                dialogDismiss.Dismiss();
                callback(true);
            });
            // A null cancel text leaves only the accept button.
            if (cancel != null)
            {
                alert.SetButton((int)DialogButtonType.Negative, cancel, (o, args) => {
                    dialogDismiss.Dismiss();
                    callback(false);
                });
            }
            alert.CancelEvent += (o, args) => {
                dialogDismiss.Dismiss();
                callback(false);
            };
            alert.Show();

            return dialogDismiss;
        }

        /// <summary>
        /// Three-button variant: the neutral and negative buttons appear only for non-empty texts,
        /// and closing the dialog without a button just dismisses it without calling any callback.
        /// </summary>
        public DialogDismiss ShowDialog(string title, string message, string accept, string neutral, string cancel, Action callbackPositive, Action callbackNeutral, Action callbackNegative)
        {
            var activity = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity;
            AlertDialog alert = new AlertDialog.Builder(activity).Create();
            alert.SetTitle(title);
            alert.SetMessage(message);

            var dialogDismiss = new DialogDismiss(alert.Dismiss);

            alert.SetButton((int)DialogButtonType.Positive, accept, (o, args) => {
                dialogDismiss.Dismiss();
                callbackPositive();
            });
            if (!string.IsNullOrEmpty(neutral))
            {
                alert.SetButton((int)DialogButtonType.Neutral, neutral, (o, args) => {
                    dialogDismiss.Dismiss();
                    callbackNeutral();
                });
            }
            if (!string.IsNullOrEmpty(cancel))
            {
                alert.SetButton((int)DialogButtonType.Negative, cancel, (o, args) => {
                    dialogDismiss.Dismiss();
                    callbackNegative();
                });
            }
            alert.CancelEvent += (o, args) => {
                dialogDismiss.Dismiss();
            };
            alert.Show();

            return dialogDismiss;
        }

        /// <summary>
        /// SpecialFolder.Personal is the app's private files folder on Android; the file storage
        /// from CreateStorageProviderSource lives under it.
        /// </summary>
        public string GetRootPath()
        {
            // YourApp/DirAndroid
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        }

        /// <summary>
        /// Opens the QR scan page when camera access is available, otherwise asks for it. After a
        /// permission request the scan page is not opened here, and any exception is swallowed.
        /// </summary>
        public void RequestCameraPermisions()
        {
            try
            {
                ALRILIXNavigationPage currentPage = Xamarin.Forms.Application.Current.MainPage as ALRILIXNavigationPage;
                // Below Android 6.0, permissions are granted at install from the manifest, so the
                // scan page opens right away.
                if (Build.VERSION.SdkInt < BuildVersionCodes.M) // Android 5.1 a nizsie - iny sposob spracovania povoleni, nepytame sa usera, z manifestu to pojde
                {
                    // pytame sa na povolenia
                    CustomScanPage scanPage = new CustomScanPage(new CustomScanPageViewModel());
                    currentPage.Navigation.PushAsync(scanPage);
                    return;
                }

                // dostat current MainActivity / CurrentActivity
                var currentActivity = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity;

                string androidCameraPermission = Android.Manifest.Permission.Camera; // "android.permission.CAMERA"

                if (currentActivity.CheckSelfPermission(androidCameraPermission) == Android.Content.PM.Permission.Granted)
                {
                    // pytame sa na povolenia
                    CustomScanPage scanPage = new CustomScanPage(new CustomScanPageViewModel());
                    currentPage.Navigation.PushAsync(scanPage);
                    return;
                }

                string[] permissionsCamera = { Android.Manifest.Permission.Camera };

                // This is true when the user denied before without choosing not to be asked again.
                // The snackbar stays until the user taps OK, which then sends the request.
                if (currentActivity.ShouldShowRequestPermissionRationale(androidCameraPermission))
                {
                    // Provide an additional rationale to the user. This would happen if the user denied the
                    // request previously, but didn't check the "Don't ask again" checkbox.

                    var snack = Snackbar.Make(currentActivity.FindViewById(Android.Resource.Id.Content),
                                                         Translation.t("QR_CAMERA_SNACKBAR"),
                                                         Snackbar.LengthIndefinite)
                        .SetAction(Translation.t("MENU_OK"), (v) => currentActivity.RequestPermissions(permissionsCamera, 995));

                    snack.Show();
                }
                else
                {
                    // disdinguish between pit for first time and second time
                    currentActivity.RequestPermissions(permissionsCamera, 995);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns null, and EndBackgroundTask does nothing, so begin/end pairs have no effect on
        /// Android.
        /// </summary>
        public object BeginBackgroundTask(string name) {
            // zrejme nie je uplne zmysluplne, prepinanie appiek v tabletoch nepozname - je toho vela
            return null;
        }

        public void EndBackgroundTask(object id) {

        }

        public void Vibrate() {
            // Uses VibratorManager's default vibrator when that service is returned, otherwise the
            // older Vibrator service; with neither, nothing vibrates.
            using(var manager = (Android.OS.VibratorManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.VibratorManagerService)) {
#pragma warning disable 618 // VibratorService is deprecated in 31
                var vibrator = manager != null ? manager.DefaultVibrator : (Android.OS.Vibrator)Android.App.Application.Context.GetSystemService(Android.Content.Context.VibratorService);
#pragma warning restore 618
                if(vibrator == null) return;

                // A 100 ms one-shot at default amplitude: through VibrationEffect on Android 8.0
                // and newer, and through the older call before that.
                if(Build.VERSION.SdkInt >= BuildVersionCodes.O) {
                    var effect = Android.OS.VibrationEffect.CreateOneShot(100L, Android.OS.VibrationEffect.DefaultAmplitude);
                    vibrator.Vibrate(effect);
                } else {
#pragma warning disable 618 // Vibrate(long) is deprecated in 26
                    vibrator.Vibrate(100L);
#pragma warning restore 618
                }
            }
        }

        /// <summary>
        /// Vlozi hodnotu do clipboardu telefonu.
        /// </summary>
        public void SetTextToClipboard(string text) {
            // Sets the clipboard text directly, with no clip label.
            using(var manager = (ClipboardManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.ClipboardService)) {
                manager.Text = text;
            }
        }

        public IBiometricsHelper GetBiometricsHelper() {
            // Each call returns a new helper.
            return new DroidBiometricsHelper();
        }
    }
}
