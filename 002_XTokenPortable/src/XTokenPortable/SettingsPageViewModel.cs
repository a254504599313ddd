/*
 * Exposes biometric and IP-approval settings for a settings page. Flags are read from the
 * SecureStorage singleton on each property access, while biometric hardware is probed only once,
 * in the constructor. HasErrors refreshes Errors from the helper's settings check. IsBiometricsSet
 * consults storage only when hardware exists and that check returns nothing.
 */
using TokenLib.Standard;

namespace XTokenPortable
{
    class SettingsPageViewModel : ThemeTranslatedViewModel
    {
        private readonly IBiometricsHelper biometricsHelper;
        public bool BiometricHardwareDetected { get; set; }

        public bool IsBiometricsAllowed => com.alrilix.tokenlib.storage.SecureStorage.getInstance().TryGetBiometricsAllowed();
        public bool IsIpApprovalRequired => com.alrilix.tokenlib.storage.SecureStorage.getInstance().GetIpApprovalRequired();
        /// <summary>
        /// True only when hardware was detected in the constructor and storage reports that a PIN
        /// is required.
        /// </summary>
        public bool BiometricsSwitchEnabled
        {
            get
            {
                return BiometricHardwareDetected && com.alrilix.tokenlib.storage.SecureStorage.getInstance().getPinRequired();
            }
        }

        public SettingsPageViewModel()
        {
            biometricsHelper = PlatformTools.Get().GetBiometricsHelper();
            BiometricHardwareDetected = biometricsHelper.IsHardwareDetected();
        }

        public string Errors { get; set; }

        /// <summary>
        /// Overwrites Errors on each call; an empty string from the helper means no errors.
        /// </summary>
        public bool HasErrors()
        {
            Errors = biometricsHelper.CheckSettings();
            return Errors.Length > 0;
        }

        public IBiometricsHelper GetBiometricsHelper()
        {
            return biometricsHelper;
        }

        public bool IsBiometricsSet()
        {
            // If no hardware was detected, HasErrors is never called, so Errors keeps its previous
            // value.
            if (!BiometricHardwareDetected || HasErrors())
                return false;

            return com.alrilix.tokenlib.storage.SecureStorage.getInstance().TryGetBiometricsSet();
        }
    }
}
