/*
 * Builds a diagnostics screen: the constructor binds the view model, sets the internal-log toggle
 * button text and starts a background task that gathers a CRLF-separated report from
 * PtaState.Collect and the platform tools, then publishes it to the view model on the main thread.
 * The copy and share handlers for the system log, the internal log and the report all follow one
 * path: read the text, stop with a notification if it is null or empty, call the platform tools,
 * and turn any exception into an error message. The view model raises PropertyChanged for Info and
 * InfoComplete so bound controls refresh.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using TokenLib;
using TokenLib.Standard;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using static com.alrilix.tokencontroller.TokenController;

namespace XTokenPortable
{
    public partial class DebugPage : ContentPage
    {
        /// <summary>
        /// Same object as BindingContext; FillDebugInfo writes the report through it, so the bound
        /// UI and the copy/share handlers read the same text.
        /// </summary>
        private readonly DebugPageViewModel model;
        /// <summary>
        /// Fetched once per page; every clipboard, share, dialog, toast, log-capture and
        /// storage-converter call goes through this instance.
        /// </summary>
        IPlatformTools platformTools = PlatformTools.Get ();

        /// <summary>
        /// InternalLogStateToButton runs after InitializeComponent, which loads the XAML-named
        /// SetInternalLogStateButton it writes to. The report task runs on the thread pool, so the
        /// constructor returns before Info is filled and InfoComplete stays false until then.
        /// </summary>
        public DebugPage (DebugPageViewModel vm)
        {
            NavigationPage.SetHasNavigationBar (this, false);
            InitializeComponent ();
            BindingContext = vm;
            model = vm;

            // get internal log state (so we can display the correct value on the service button)
            InternalLogStateToButton ();

            // fill out debug info outside of UI thread
            new Task (() => FillDebugInfo ()).Start ();
        }

        public void Back (object sender, EventArgs args)
        {
            // The returned task is not awaited, so the handler returns before the pop animation
            // ends.
            Navigation.PopAsync (true);
        }

        void CopySystemLog (object sender, EventArgs args)
        {
            // The log is captured again on every tap; when it is empty SystemLogValid has already
            // notified the user and nothing else happens.
            var log = platformTools.CaptureSystemLog ();
            if (SystemLogValid (log))
            {
                try
                {
                    platformTools.CopyToClipboard ("ALRILIX system log", log);
                    getInstance ().showNotification ("Copied to clipboard.", title: "System Log");
                }
                catch (Exception e)
                {
                    HandleActionError (e);
                }
            }
        }

        void ShareSystemLog (object sender, EventArgs args)
        {
            var log = platformTools.CaptureSystemLog ();
            if (SystemLogValid (log))
            {
                try
                {
                    // Unlike the copy handler, no notification is shown after sharing.
                    platformTools.ShareText ("ALRILIX system log", log);
                }
                catch (Exception e)
                {
                    HandleActionError (e);
                }
            }
        }

        bool SystemLogValid (string log)
        {
            // Null and empty are treated alike; the message warns that some platforms cannot
            // capture logs at all.
            if (string.IsNullOrEmpty (log))
            {
                getInstance ().showNotification ("No system log messages captured. Some platforms do not allow capturing logs.", title: "System Log");
                return false;
            }
            return true;
        }

        void CopyInternalLog (object sender, EventArgs args)
        {
            // Read from Logger on each tap, so text logged since the page opened is included.
            var log = Logger.GetInternalLogMessages ();
            if (InternalLogValid (log))
            {
                try
                {
                    platformTools.CopyToClipboard ("ALRILIX internal log", log);
                    getInstance ().showNotification ("Copied to clipboard.", title: "Internal Log");
                }
                catch (Exception e)
                {
                    HandleActionError (e);
                }
            }
        }

        void ShareInternalLog (object sender, EventArgs args)
        {
            var log = Logger.GetInternalLogMessages ();
            if (InternalLogValid (log))
            {
                try
                {
                    platformTools.ShareText ("ALRILIX internal log", log);
                }
                catch (Exception e)
                {
                    HandleActionError (e);
                }
            }
        }

        bool InternalLogValid (string log)
        {
            if (string.IsNullOrEmpty (log))
            {
                getInstance ().showNotification ("No internal log messages collected.", title: "Internal log");
                return false;
            }
            return true;
        }

        void SetInternalLogState (object sender, EventArgs args)
        {
            // The target state is fixed at tap time, before any dialog, so a confirmed answer
            // applies the opposite of the state that was current when the button was pressed.
            var newState = !Logger.GetInternalLogState ();
            Action changeState = () =>
            {
                Logger.SetInternalLogState (newState);
                InternalLogStateToButton ();
                platformTools.ShowToast ("Internal log " + (newState ? "enabled" : "disabled"));
            };

            // Enabling happens at once; disabling waits for "Yes" in a dialog whose text says the
            // captured logs will be cleared, and "No" leaves both the state and the button text
            // unchanged.
            if (newState)
            {
                changeState ();
            }
            else
            {
                platformTools.ShowDialog ("Clear logs?", "This will clear the captured internal logs. Do you want to continue?", "Yes", "No", (bool answer) =>
                {
                    if (answer)
                    {
                        changeState ();
                    }
                });
            }
        }

        void CopyInfo (object sender, EventArgs args)
        {
            // Until the background report is published, model.Info is null, so an early tap only
            // shows "No info available."
            if (InfoValid ())
            {
                try
                {
                    platformTools.CopyToClipboard ("ALRILIX debug info", model.Info);
                    getInstance ().showNotification ("Copied to clipboard.", title: "Info");
                }
                catch (Exception e)
                {
                    HandleActionError (e);
                }
            }
        }

        void ShareInfo (object sender, EventArgs args)
        {
            if (InfoValid ())
            {
                try
                {
                    platformTools.ShareText ("ALRILIX debug info", model.Info);
                }
                catch (Exception e)
                {
                    HandleActionError (e);
                }
            }
        }

        void HandleActionError (Exception e)
        {
            // NotImplementedException is taken as the platform lacking the action; every other
            // exception gets the generic message, both reported with the "debug" context.
            var msg = (e is NotImplementedException) ? "Action is not available on this platform" : "Action failed";
            getInstance ().showError (msg, context: "debug");
        }

        bool InfoValid ()
        {
            if (string.IsNullOrEmpty (model.Info))
            {
                getInstance ().showNotification ("No info available.", title: "Info");
                return false;
            }

            return true;
        }

        string GetStorageMigrationError ()
        {
            // Always yields a string for the report: the converter's error, an empty string when
            // there is no converter, or the exception message, so a failure here does not end the
            // background task.
            try
            {
                var conv = platformTools.GetStorageConverter ();
                return (conv != null) ? conv.StorageMigrationError : "";
            }
            catch(Exception ex)
            {
                return "Unable to read: " + ex.Message;
            }
        }

        /// <summary>
        /// Collects debug info by querying TokenLib and platform tools.
        /// </summary>
        void FillDebugInfo ()
        {
            // Runs on the background task started in the constructor, so collecting state and
            // building the text do not block the UI thread.
            var state = PtaState.Collect ();
            var lineBreak = "\r\n"; // force CRLF line breaks

            var sb = new StringBuilder ();
            sb.Append ("ALRILIX debug info:" + lineBreak);
            sb.AppendFormat ("platform: {0}" +lineBreak, state.platform);
            sb.AppendFormat ("platform version: {0}" + lineBreak, state.platformVersion);
            // StrToStr turns null into "?" before ToOneLine, so ToOneLine never receives null; a
            // version such as "1.2\r\nbuild 5" becomes "1.2 build 5" and stays on one report line.
            sb.AppendFormat ("app version: {0}" + lineBreak, ToOneLine (StrToStr (state.tokenLibPtaState.appVersion)));
            // Nullable flags go through BoolToStr, so an unknown value prints "?", e.g. connected
            // true and login unknown gives "True/?".
            sb.AppendFormat ("network (connected/login required): {0}/{1}" + lineBreak, BoolToStr (state.tokenLibPtaState.networkConnected), BoolToStr (state.tokenLibPtaState.networkLoginRequired));
            sb.AppendFormat ("default provisioning (resolve result): {0}" + lineBreak, state.provisioningDefault_resolveResult);
            sb.AppendFormat ("default provisioning (ping): {0}" + lineBreak, BoolToStr (state.provisioningDefault_canPing));
            sb.AppendFormat ("current provisioning (known): {0}" + lineBreak, state.provisioningCurrent_known);
            sb.AppendFormat ("current provisioning (resolve result): {0}" + lineBreak, state.provisioningCurrent_resolveResult);
            sb.AppendFormat ("current provisioning (ping): {0}" + lineBreak, BoolToStr (state.provisioningCurrent_canPing));
            sb.AppendFormat ("crypto (supported/functional): {0}/{1}" + lineBreak, state.tokenLibPtaState.cryptoSupported, state.tokenLibPtaState.cryptoFunctional);
            sb.AppendFormat ("storage problem: {0}" + lineBreak, state.tokenLibPtaState.storageProblem);
            sb.AppendFormat ("provisioned: {0}" + lineBreak, state.tokenLibPtaState.applicationProvisioned);
            sb.AppendFormat ("tokens (total/push capable/keys generated/keys sent): {0}/{1}/{2}/{3}" + lineBreak, state.tokenLibPtaState.tokensTotal, state.tokenLibPtaState.tokensCapable, state.tokenLibPtaState.tokensGenerated, state.tokenLibPtaState.tokensSent);
            sb.AppendFormat ("signatures waiting: {0}" + lineBreak, state.tokenLibPtaState.signaturesWaiting);
            sb.AppendFormat ("notifications available (platform/version/api): {0}/{1}/{2}" + lineBreak, state.supportsPush_platform, BoolToStr (state.supportsPush_systemVersion), BoolToStr (state.supportsPush_containsApi));
            sb.AppendFormat ("notification ID: {0}" + lineBreak, StrToStr (state.tokenLibPtaState.notificationId));
            sb.AppendFormat ("notification ID sent: {0}" + lineBreak, state.tokenLibPtaState.notificationIdSent);
            sb.AppendFormat ("notification platform: {0}" + lineBreak, StrToStr (state.tokenLibPtaState.platform));
            sb.AppendFormat ("notification platform sent: {0}" + lineBreak, state.tokenLibPtaState.platformSent);
            sb.AppendFormat ("notification platform version: {0}" + lineBreak, StrToStr (state.tokenLibPtaState.platformVersion));
            sb.AppendFormat ("notification platform version sent: {0}" + lineBreak, state.tokenLibPtaState.platformVersionSent);
            sb.AppendFormat ("storage migration error: {0}" + lineBreak, GetStorageMigrationError());
            sb.AppendFormat ("other messages: {0}" + lineBreak, state.tokenLibPtaState.importantMessages);

            // The text is finished before marshalling; Info is set before InfoComplete, so
            // anything bound to InfoComplete sees the text already present, and the button is
            // refreshed in case the log state changed meanwhile.
            Device.BeginInvokeOnMainThread (() =>
            {
                // update model and UI on main thread
                model.Info = sb.ToString ();
                model.InfoComplete = true;
                InternalLogStateToButton ();
            });
        }

        /// <summary>
        /// Reads internal log state from TokenLib and updates the button accordingly.
        /// </summary>
        void InternalLogStateToButton ()
        {
            SetInternalLogStateButton.Text = Logger.GetInternalLogState () ? "Disable" : "Enable";
        }

        // helper method to convert possibly null Boolean to a String
        static String BoolToStr (Boolean? b)
        {
            // A non-null value prints as "True" or "False", the .NET Boolean format.
            return (b == null) ? "?" : b.ToString ();
        }

        // helper method to convert possibly null String to a String
        static String StrToStr (String str)
        {
            return (str == null) ? "?" : str;
        }

        // helper method for converting a multiline string to one line
        static String ToOneLine (String str)
        {
            // Pairs are replaced first so "\r\n" turns into one space, not two: "a\r\nb" gives "a
            // b", and lone "\r" or "\n" each become a space.
            return str.Replace ("\r\n", " ").Replace ('\r', ' ').Replace ('\n', ' ');
        }
    }


    /// <summary>
    /// Holds the report text and a flag that turns true once FillDebugInfo has published it; both
    /// setters notify bindings.
    /// </summary>
    public class DebugPageViewModel : ThemeTranslatedViewModel, System.ComponentModel.INotifyPropertyChanged
    {
        string info;
        bool infoComplete;

        public string Info
        {
            get => info;
            set
            {
                info = value;
                // CallerMemberName supplies "Info" as the property name; the event fires on every
                // set, even when the value is unchanged.
                OnPropertyChanged ();
            }
        }

        public bool InfoComplete
        {
            get => infoComplete;
            set
            {
                infoComplete = value;
                OnPropertyChanged ();
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged = null;

        protected virtual void OnPropertyChanged ([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // With no subscribers there is nothing to raise, so the call returns without creating
            // event args.
            if (PropertyChanged == null) return;
            PropertyChanged (this, new System.ComponentModel.PropertyChangedEventArgs (propertyName));
        }
    }
}
