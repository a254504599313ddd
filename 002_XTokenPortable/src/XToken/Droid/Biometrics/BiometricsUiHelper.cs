/*
 * Runs one fingerprint scan for the dialog and turns the scanner's callbacks into on-screen status
 * and calls on the ICallback it was given. StartListening asks the FingerprintManager to
 * authenticate the supplied cipher, and StopListening cancels through the saved CancellationSignal
 * after setting _selfCancelled so the resulting error is ignored. Hints and unmatched fingers only
 * show a message that reverts to the idle status after ERROR_TIMEOUT_MILLIS. A real error shows
 * its message and calls OnError after that same delay, and success shows the success state and
 * calls OnAuthenticated after SUCCESS_DELAY_MILLIS.
 */
using System;
using Android.Hardware.Fingerprints;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using com.alrilix.tokenlib.config;
using Javax.Crypto;
using Java.Lang;
using TokenLib;

namespace XToken.Droid.Biometrics
{
    public class BiometricsUiHelper : FingerprintManager.AuthenticationCallback
    {
        private static readonly string TAG = "BiometricsUiHelper";
        /// <summary>
        /// Used both for how long an error message stays (1600 ms) and for how long
        /// OnAuthenticationError waits before closing through OnError.
        /// </summary>
        private static readonly long ERROR_TIMEOUT_MILLIS = 1600;
        /// <summary>
        /// Pause between showing the success state and reporting success, so the recognised icon
        /// stays visible for 800 ms.
        /// </summary>
        private static readonly long SUCCESS_DELAY_MILLIS = 800;

        private readonly FingerprintManager _fingerprintManager;
        private readonly ImageView _imageView;
        private readonly TextView _errorTextView;
        private readonly ICallback _callback;
        private CancellationSignal _cancellationSignal;
        /// <summary>
        /// True after StopListening cancelled the scan; OnAuthenticationError then ignores every
        /// error until StartListening resets it.
        /// </summary>
        private bool _selfCancelled;

        public BiometricsUiHelper(FingerprintManager fingerprintManager, ImageView icon, TextView errorTextView, ICallback callback)
        {
            _fingerprintManager = fingerprintManager;
            _imageView = icon;
            _errorTextView = errorTextView;
            _callback = callback;
        }

        public bool IsFingerprintAuthAvailable
        {
            // Hardware present but no enrolled finger still counts as unavailable.
            get { return _fingerprintManager.IsHardwareDetected && _fingerprintManager.HasEnrolledFingerprints; }
        }

        public void StartListening(Cipher cipher)
        {
            try
            {
                if (!IsFingerprintAuthAvailable)
                {
                    // No scan is started and _cancellationSignal is left as it was.
                    return;
                }
                _cancellationSignal = new CancellationSignal();
                // Reset for each scan, so errors from the new session are shown again after an
                // earlier StopListening.
                _selfCancelled = false;
                // Wrapping the cipher in a CryptoObject means a successful scan authorises that
                // cipher for the authentication-bound key; this helper receives the callbacks.
                _fingerprintManager.Authenticate(new FingerprintManager.CryptoObject(cipher), _cancellationSignal, 0 /* flags */, this, null);
                _imageView.SetImageResource(Resource.Drawable.fingerprint_icon);
            }
            catch (System.Exception e)
            {
                // Failures are only logged, so the dialog stays open with no running scan.
                Logger.LogImportant(TAG + ".StartListening", e.ToString());
            }
        }

        public void StopListening()
        {
            try
            {
                if (_cancellationSignal != null)
                {
                    // Set before Cancel, so the cancel error that follows is already marked as
                    // self-made.
                    _selfCancelled = true;
                    _cancellationSignal.Cancel();
                    // Cleared so that a second StopListening, on a later pause for example, does
                    // nothing.
                    _cancellationSignal = null;
                }
            }
            catch (System.Exception e)
            {
                Logger.LogImportant(TAG + ".StopListening" ,e.ToString());
            }
        }

        [Obsolete]
        public override void OnAuthenticationError([GeneratedEnum] FingerprintState errorCode, ICharSequence errString)
        {
            // This cancel is matched by its exact system message text, which can vary with device
            // language. When it does not match, the path below runs instead. A cancel by
            // StopListening is no error and closes nothing.
            if (!_selfCancelled && errorCode == FingerprintState.ErrorCanceled && errString.ToString() == "Fingerprint operation canceled.")
            {
                _callback.OnCancel(false);
                return;
            }
            if (!_selfCancelled)
            {
                if (errorCode == FingerprintState.ErrorLockout)
                {
                    ShowError(Translation.t("BIOMETRICS_FINGERPRINT_ERROR_LOCKOUT"));
                }
                else
                {
                    ShowError(errString.ToString());
                }
                // The delay lets the user read the message before OnError closes the dialog as a
                // non-user cancel.
                _imageView.PostDelayed(() => _callback.OnError(), ERROR_TIMEOUT_MILLIS);
            }
        }

        [Obsolete]
        public override void OnAuthenticationHelp([GeneratedEnum] FingerprintState helpCode, ICharSequence helpString)
        {
            // Help codes are transient: only the message changes, and nothing is closed.
            switch (helpCode)
            {
                case FingerprintState.AcquiredInsufficient:
                    ShowError(Translation.t("BIOMETRICS_FINGERPRINT_ACQUIRED_INSUFFICIENT"));
                    break;
                case FingerprintState.AcquiredTooFast:
                    ShowError(Translation.t("BIOMETRICS_FINGERPRINT_ACQUIRED_TOO_FAST"));
                    break;
                default:
                    ShowError(helpString.ToString());
                    break;
            }
        }

        [Obsolete]
        public override void OnAuthenticationFailed()
        {
            // A finger that is read but not matched only shows a message; the dialog stays open.
            ShowError(Translation.t("BIOMETRICS_FINGERPRINT_NOT_RECOGNIZED"));
        }

        [Obsolete]
        public override void OnAuthenticationSucceeded(FingerprintManager.AuthenticationResult result)
        {
            _errorTextView.RemoveCallbacks(new System.Action(ResetErrorTextRunnable));
            _imageView.SetImageResource(Resource.Drawable.fingerprint_success);
            _errorTextView.SetTextColor(_errorTextView.Resources.GetColor(Resource.Color.success_color, null));
            _errorTextView.Text = Translation.t("BIOMETRICS_FINGERPRINT_RECOGNIZED");
            // The result is handed on 800 ms later, so the success state shows first.
            _imageView.PostDelayed(() => _callback.OnAuthenticated(result), SUCCESS_DELAY_MILLIS);
        }

        private void ShowError(string error)
        {
            _imageView.SetImageResource(Resource.Drawable.fingerprint_error);
            _errorTextView.Text = error;
            _errorTextView.SetTextColor(_errorTextView.Resources.GetColor(Resource.Color.warning_color, null));
            _errorTextView.RemoveCallbacks(new System.Action(ResetErrorTextRunnable));
            // After 1600 ms, ResetErrorTextRunnable restores the idle status text, hint colour and
            // fingerprint icon.
            _errorTextView.PostDelayed(new System.Action(ResetErrorTextRunnable), ERROR_TIMEOUT_MILLIS);
        }

        private void ResetErrorTextRunnable()
        {
            _errorTextView.SetTextColor(_errorTextView.Resources.GetColor(Resource.Color.hint_color, null));
            _errorTextView.Text = Translation.t("BIOMETRICS_FINGERPRINT_STATUS");
            _imageView.SetImageResource(Resource.Drawable.fingerprint_icon);
        }
    }
}
