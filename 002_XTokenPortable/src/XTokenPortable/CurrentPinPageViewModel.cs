/*
 * View model for a PIN-entry page that decides whether a biometric prompt may be offered next to
 * the PIN. The constructor stores the unlock command and takes the platform biometrics helper.
 * When hardware is detected, it fills Errors from the helper's settings check and reads the stored
 * biometrics flag. IsBiometricsSet repeats those checks on every call, and CanShowBiometricsDialog
 * combines its result with a filter on the command and the stored allowed setting. ExtraInfo,
 * ExtraInfoIsVisible and PinEntered raise PropertyChanged for binding.
 */
using System;
using com.alrilix.tokencontroller;
using TokenLib.Standard;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using com.alrilix.tokenlib.storage;
using com.alrilix.tokenlib.config;

namespace XTokenPortable
{

    public class CurrentPinPageViewModel : ThemeTranslatedViewModel, INotifyPropertyChanged
    {
        private bool isBiometricsSet;
        private bool extraInfoIsVisible;
        private IBiometricsHelper biometricsHelper;
        private string extraInfo;

        public string Title { get => Translation.t("TITLE_ENTER_CURRENT_PIN").ToUpper(); }
        public string SubmitLabel { get => Translation.t("MENU_OK"); }
        public bool IsBiometricsAllowed { get => SecureStorage.getInstance().TryGetBiometricsAllowed(); }

        public bool ExtraInfoIsVisible
        {
            get => extraInfoIsVisible;
            set
            {
                this.extraInfoIsVisible = value;
                OnPropertyChanged(nameof(ExtraInfoIsVisible));
            }

        }

        public string ExtraInfo
        {
            get => extraInfo;
            set
            {
                this.extraInfo = value;
                // Visibility follows the text: null, empty or whitespace hides it. The
                // ExtraInfoIsVisible change event is raised before the ExtraInfo one.
                ExtraInfoIsVisible = !string.IsNullOrWhiteSpace(extraInfo);
                OnPropertyChanged(nameof(ExtraInfo));
            }

        }

        public bool BiometricHardwareDetected { get; set; }

        public OnUnlockCommand OnUnlockCommand { get; set; }
        /// <summary>
        /// TryGetBiometricsSet can switch the command from Nothing to
        /// CheckCredentialsWithBiometrics, and both values block going back, so CanGoBack stays
        /// false in that case.
        /// </summary>
        public bool CanGoBack { get => OnUnlockCommand != OnUnlockCommand.CheckCredentialsWithBiometrics && OnUnlockCommand != OnUnlockCommand.Nothing; }

        public bool HasErrors()
        {
            // Errors is overwritten on each call. An empty string from CheckSettings counts as no
            // errors.
            Errors = biometricsHelper.CheckSettings();
            return Errors.Length > 0;
        }

        public string Errors { get; set; }

        public CurrentPinPageViewModel(OnUnlockCommand onUnlockCommand)
        {
            OnUnlockCommand = onUnlockCommand;


            biometricsHelper = PlatformTools.Get().GetBiometricsHelper();

            BiometricHardwareDetected = biometricsHelper.IsHardwareDetected();

            if (BiometricHardwareDetected)
            {
                // The result is discarded; the call is made only so that Errors is filled.
                _ = HasErrors();
                TryGetBiometricsSet();
            }


        }

        /// <summary>
        /// When no flag is stored, hardware is present, biometrics are allowed and the command is
        /// Nothing, the command becomes CheckCredentialsWithBiometrics and nothing is stored. In
        /// every other missing-flag case, false is stored. In both cases isBiometricsSet keeps its
        /// earlier value, which is false if it was never read.
        /// </summary>
        private void TryGetBiometricsSet()
        {
            try
            {
                isBiometricsSet = SecureStorage.getInstance().GetBiometricsSet();
            }
            catch (StorageProviderException_NotFound)
            {
                //if current state is not allowed or detected = set biometrics to disable
                if (BiometricHardwareDetected && IsBiometricsAllowed &&
                    OnUnlockCommand == OnUnlockCommand.Nothing)
                    OnUnlockCommand = OnUnlockCommand.CheckCredentialsWithBiometrics;
                else
                    SecureStorage.getInstance().SetBiometricsSet(false);
            }
        }

        public IBiometricsHelper GetBiometricsHelper() => biometricsHelper;

        /// <summary>
        /// Returns false without touching storage when no hardware was detected or the settings
        /// check reports errors. Otherwise it reads storage again, with the same side effects on
        /// OnUnlockCommand and storage as TryGetBiometricsSet.
        /// </summary>
        public bool IsBiometricsSet()
        {
            if (!BiometricHardwareDetected)
            {
                return false;
            }
            if (HasErrors())
            {
                return false;
            }

            TryGetBiometricsSet();

            return isBiometricsSet;
        }

        /// <summary>
        /// IsBiometricsSet is evaluated first, so its checks and storage side effects happen even
        /// when the command filter or allowed setting then makes the result false.
        /// </summary>
        public bool CanShowBiometricsDialog() => IsBiometricsSet() && CanShowBiometricsByCommand() && IsBiometricsAllowed;

        /// <summary>
        /// Changing the PIN, importing a secret, and starting an export, data migration or
        /// export-secret request all exclude the biometric dialog.
        /// </summary>
        public bool CanShowBiometricsByCommand()
        {
            return OnUnlockCommand != OnUnlockCommand.SelectChangePin &&
                OnUnlockCommand != OnUnlockCommand.ImportSecret &&
                OnUnlockCommand != OnUnlockCommand.AllowBeginExport &&
                OnUnlockCommand != OnUnlockCommand.AllowBeginDataMigration &&
                OnUnlockCommand != OnUnlockCommand.AllowRequestExportSecret;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // No subscribers, nothing to raise.
            if (PropertyChanged == null)
            {
                return;
            }

            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool pinEntered;

        public bool PinEntered
        {
            get => pinEntered;
            set
            {
                pinEntered = value;
                OnPropertyChanged(nameof(PinEntered));
            }
        }


    }
}
