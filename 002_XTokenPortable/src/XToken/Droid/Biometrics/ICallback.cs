/*
 * Reports a fingerprint authentication outcome: success with its result, an error, or
 * cancellation.
 */
using Android.Hardware.Fingerprints;

namespace XToken.Droid.Biometrics {
    public interface ICallback {
        void OnAuthenticated(FingerprintManager.AuthenticationResult result);
        void OnError();
        void OnCancel(bool byUser);
    }
}
