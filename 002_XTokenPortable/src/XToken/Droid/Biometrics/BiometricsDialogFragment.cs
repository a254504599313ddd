/*
 * Shows a fingerprint dialog that reports its outcome through two events: AuthenticatedEvent after
 * a recognised finger, and CanceledEvent with a byUser flag for the cancel button, missing
 * fingerprint support or a scan error. OnCreateView builds the layout and a BiometricsUiHelper
 * that calls back through ICallback. OnResume starts scanning with the cipher given at
 * construction, and OnPause stops it. Each outcome raises its event first and then closes the
 * dialog.
 */
using System;
using System.Runtime;
using Android.App;
using Android.Content;
using Android.Hardware.Fingerprints;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using com.alrilix.tokenlib.config;
using Javax.Crypto;

namespace XToken.Droid.Biometrics
{
    class BiometricsDialogFragment : DialogFragment, ICallback
    {
        private BiometricsUiHelper _biometricsUiHelper;
        private readonly DroidBiometricsHelper _droidBiometricsHelper;
        private readonly Cipher _cipher;

        public delegate void OnAuthenticatedHandler(object sender);
        public event OnAuthenticatedHandler AuthenticatedEvent;

        public delegate void OnCanceledHandler(object sender, bool byUser);
        public event OnCanceledHandler CanceledEvent;

        public BiometricsDialogFragment(DroidBiometricsHelper droidBiometricsHelper, Cipher cipher)
        {
            _droidBiometricsHelper = droidBiometricsHelper;
            _cipher = cipher;
        }

        [Obsolete]
        public override void OnCreate(Bundle savedInstanceState)
        {

#pragma warning disable CS0618 // Type or member is obsolete
            base.OnCreate(savedInstanceState);
#pragma warning restore CS0618 // Type or member is obsolete

            // Keeps this instance across configuration changes, so the cipher and helper, which
            // come through the constructor and are not saved in a bundle, are not lost.
            RetainInstance = true;
            SetStyle(DialogFragmentStyle.Normal, 16974393);
        }

        [Obsolete]
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            Dialog.SetTitle(Translation.t("BIOMETRICS_FINGERPRINT_TITLE"));

            View v = inflater.Inflate(Resource.Layout.FingerprintDialogContainer, container, false);
            Button cancelButton = (Button)v.FindViewById(Resource.Id.cancel_button);
            cancelButton.Text = Translation.t("MENU_CANCEL");
            cancelButton.Click += (sender, args) =>
            {
                OnCancel(true);
            };

            TextView description = (TextView)v.FindViewById(Resource.Id.description_text);
            description.Text = Translation.t("BIOMETRICS_FINGERPRINT_DESCRIPTION");

            TextView error = (TextView)v.FindViewById(Resource.Id.error_text_view);
            error.Text = Translation.t("BIOMETRICS_FINGERPRINT_STATUS");

            var fingerprintManager = (FingerprintManager)Context.GetSystemService(Context.FingerprintService);
            _biometricsUiHelper = new BiometricsUiHelper( fingerprintManager, (ImageView)v.FindViewById(Resource.Id.fingerprint_icon), error, this);
            // Without hardware or an enrolled finger the dialog cancels itself at once with byUser
            // false, which GetAlrilixPin in DroidBiometricsHelper turns into an Error result.
            if (!_biometricsUiHelper.IsFingerprintAuthAvailable)
            {
                OnCancel(false);
            }

            return v;
        }

        [Obsolete]
        public override void OnResume()
        {

#pragma warning disable CS0618 // Type or member is obsolete
            base.OnResume();
#pragma warning restore CS0618 // Type or member is obsolete

            // Scanning restarts on every resume with the same cipher.
            _biometricsUiHelper.StartListening(_cipher);
        }

        [Obsolete]
        public override void OnPause()
        {

#pragma warning disable CS0618 // Type or member is obsolete
            base.OnPause();
#pragma warning restore CS0618 // Type or member is obsolete

            // StopListening marks the following cancel error as self-made, so it does not close
            // the dialog.
            _biometricsUiHelper.StopListening();
        }

        /// <summary>
        /// Listeners run inside AuthenticatedEvent while the cipher is authorised by the scan,
        /// before the dialog closes.
        /// </summary>
        public void OnAuthenticated(FingerprintManager.AuthenticationResult result)
        {
            AuthenticatedEvent?.Invoke(this);
            SafeDismiss();
        }

        public void OnError()
        {
            OnCancel(false);
        }

        /// <summary>
        /// Shared exit for the cancel button, unavailable hardware and scan errors; byUser is true
        /// only for the button.
        /// </summary>
        public void OnCancel(bool byUser)
        {
            CanceledEvent?.Invoke(this, byUser);
            SafeDismiss();
        }

        /// <summary>
        /// Any exception from Dismiss is swallowed, so it does not reach the click handler or
        /// scanner callback that called it.
        /// </summary>
        private void SafeDismiss()
        {
            try {
                Dismiss();
            } catch {}
        }
    }
}
