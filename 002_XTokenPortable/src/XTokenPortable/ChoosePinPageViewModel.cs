/*
 * Backs the PIN selection page by exposing translated labels whose wording switches on
 * CurrentlyHasPin, and by deciding which biometrics dialog to offer. The biometrics helper is
 * fetched once in the constructor, and hardware detection is cached there. The settings errors and
 * the stored allowed and set flags are re-read on every query. Only PinEntered raises a change
 * notification.
 */
using com.alrilix.tokenlib.config;
using com.alrilix.tokenlib.storage;
using System;
using System.ComponentModel;
using TokenLib.Standard;
using Xamarin.Forms;

namespace XTokenPortable
{
    public class ChoosePinPageViewModel : ThemeTranslatedViewModel, INotifyPropertyChanged
    {
        private readonly IBiometricsHelper biometricsHelper;
        private bool pinEntered = false;

        public bool CurrentlyHasPin { get; set; }
        public bool CreateNewStorage { get; set; }

        public string Title
        {
            get
            {
                return Translation.t(CurrentlyHasPin ? "TITLE_CHANGE_PIN" : "TITLE_CHOOSE_PIN").ToUpper();
            }
        }
        public string NewPinLabel
        {
            get
            {
                return Translation.t("LABEL_NEW_PIN");
            }
        }
        public string ConfirmPinLabel
        {
            get
            {
                return Translation.t("LABEL_CONFIRM_PIN");
            }
        }
        public string SubmitLabel
        {
            get
            {
                return Translation.t(CurrentlyHasPin ? "MENU_CHANGE" : "MENU_OK");
            }
        }
        public bool BiometricHardwareDetected { get; set; }

        public bool IsBiometricsAllowed
        {
            get => SecureStorage.getInstance().TryGetBiometricsAllowed();
        }
        public string Errors { get; set; }

        public ChoosePinPageViewModel() : base()
        {
            biometricsHelper = PlatformTools.Get().GetBiometricsHelper();
            BiometricHardwareDetected = biometricsHelper.IsHardwareDetected();
        }

        /// <summary>
        /// Re-runs the helper's settings check on each call and stores its text in Errors; any
        /// non-empty text counts as an error.
        /// </summary>
        public bool HasErrors()
        {
            Errors = biometricsHelper.CheckSettings();
            return Errors.Length > 0;
        }

        public bool ShowUseBiometricsDialog()
        {
            // Hardware is checked first, so the settings check runs only on devices with a sensor;
            // this and ShowReUseBiometricsDialog differ only in whether biometrics are already
            // set, so for a given state at most one of them is true.
            return BiometricHardwareDetected && !HasErrors() && IsBiometricsAllowed && !IsBiometricsSet();
        }

        public bool ShowReUseBiometricsDialog()
        {
            return BiometricHardwareDetected && !HasErrors() && IsBiometricsAllowed && IsBiometricsSet();
        }


        public bool IsBiometricsSet()
        {
            // This guard keeps the result false without a storage lookup when hardware or settings
            // rule biometrics out; when called from the dialog checks, it repeats the settings
            // check.
            if (!BiometricHardwareDetected || HasErrors())
            {
                return false;
            }
            return SecureStorage.getInstance().TryGetBiometricsSet();
        }

        public IBiometricsHelper GetBiometricsHelper()
        {
            return biometricsHelper;
        }

        public bool PinEntered
        {
            get { return pinEntered; }
            set
            {
                pinEntered = value;
                OnPropertyChanged(nameof(PinEntered));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no subscribers the event is null and nothing is raised; propertyName defaults to
        /// the calling member's name.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged == null)
                return;
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
