/*
 * Stores the user's PIN encrypted under the fingerprint-bound key and reads it back after a
 * fingerprint scan. SaveAlrilixPin prepares a key and an encrypting cipher and shows a
 * BiometricsDialogFragment. On success, EncryptAndSave writes the ciphertext, the IV and the
 * biometrics-set flag to SecureStorage and moves to a menu. GetAlrilixPin prepares a decrypting
 * cipher from the stored IV, shows the dialog and awaits a semaphore that the dialog's events
 * release, then returns a BiometricsResult carrying the PIN or an Error or Cancel outcome.
 * Hardware detection and device auth type are cached in static fields that every instance shares
 * for the life of the process.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Hardware.Fingerprints;
using Android.OS;
using Android.Widget;
using AndroidX.Core.Hardware.Fingerprint;
using com.alrilix.tokencontroller;
using com.alrilix.tokenlib.config;
using com.alrilix.tokenlib.storage;
using Javax.Crypto;
using Plugin.CurrentActivity;
using TokenLib;
using TokenLib.Standard;
using XTokenPortable;

namespace XToken.Droid.Biometrics
{
    public class DroidBiometricsHelper : IBiometricsHelper
    {
        private readonly FingerprintManager fingerprintManager;
        private readonly KeyguardManager keyguardManager;
        private readonly Context context;

        private static readonly String TAG = "DroidBiometricsHelper";
        private static readonly String DIALOG_FRAGMENT_TAG = "AlrilixBiometricsFragmentTag";

        /// <summary>
        /// Null until IsHardwareDetected first runs; after that it holds the answer, including
        /// false after an exception.
        /// </summary>
        private static bool? isHardwareDetected = null;
        /// <summary>
        /// Null until GetDeviceAuthType first runs, and then it keeps that result.
        /// </summary>
        private static DeviceAuthType? deviceAuthType = null;

        /// <summary>
        /// Replaced on each save or read call, so only the latest dialog is referenced.
        /// </summary>
        private BiometricsDialogFragment biometricsFragment;
        private CryptoObjectHelper cryptoObjectHelper;

        public DroidBiometricsHelper()
        {
            context = Android.App.Application.Context;
            fingerprintManager = GetFingerprintManager();
            keyguardManager = GetKeyguardManager();
            cryptoObjectHelper = new CryptoObjectHelper();
        }
        
        public FingerprintManager GetFingerprintManager()
        {
            try
            {
                // Below Android M no FingerprintManager is fetched and the field stays null;
                // IsHardwareDetected uses the compat class in that case.
                if (Build.VERSION.SdkInt < BuildVersionCodes.M)
                {
                    return null;
                }
                return (FingerprintManager)context.GetSystemService(Context.FingerprintService);
            }
            catch (Exception ex)
            {
                TokenLib.Logger.LogImportant(TAG + ".GetFingerprintManager", ex.ToString());
                throw;
            }
        }

        public KeyguardManager GetKeyguardManager()
        {
            try
            {
                return (KeyguardManager)context.GetSystemService(Context.KeyguardService);
            }
            catch (Exception ex)
            {
                TokenLib.Logger.LogImportant(TAG + ".GetKeyguardManager", ex.ToString());
                throw;
            }
        }

        public String CheckSettings()
        {
            // Returns an empty string when the lock screen is secure and a finger is enrolled.
            // Otherwise there is one translated line per problem, so two failing checks give two
            // lines.
            var sb = new StringBuilder();
            if (!keyguardManager.IsKeyguardSecure)
            {
                sb.AppendLine(Translation.t("BIOMETRICS_KEYGUARD_DISABLED"));
            }
            if (!fingerprintManager.HasEnrolledFingerprints)
            {
                sb.AppendLine(Translation.t("BIOMETRICS_REGISTER_FINGERPRINT"));
            }
            return sb.ToString();
        }

        public void SaveAlrilixPin(String pin, bool showMainPage, Action OnCanceled)
        {
            try
            {
                Cipher cipher = CryptoObjectHelper.CreateCipher();
                biometricsFragment = new BiometricsDialogFragment(this, cipher);
                // The key is created before InitCipherEn, which looks it up by alias.
                CryptoObjectHelper.CreateKey();
                var activity = (MainActivity)CrossCurrentActivity.Current.Activity;
                cryptoObjectHelper.InitCipherEn(cipher);
                // Runs once the scan has authorised the cipher. An encryption failure here only
                // shows an error, because this method has already returned.
                biometricsFragment.AuthenticatedEvent += delegate (object sender)
                {
                    try
                    {
                        EncryptAndSave(pin, cipher, showMainPage);
                    }
                    catch (Exception)
                    {
                        TokenController.getInstance().showError(Translation.t("BIOMETRICS_ERROR_ENCRYPTION"), "SaveAlrilixPin.AuthenticatedEvent", -1);
                    }
                };
                // Without OnCanceled, a cancel just closes the dialog.
                if (OnCanceled != null)
                {
                    biometricsFragment.CanceledEvent += delegate (object sender, bool byUser)
                    {
                        OnCanceled.Invoke();
                    };
                }

                biometricsFragment.Show(activity.FragmentManager, DIALOG_FRAGMENT_TAG);
            }
            catch (Exception ex)
            {
                // Any setup failure clears the biometrics-set flag before the exception is
                // rethrown.
                SecureStorage.getInstance().SetBiometricsSet(false);
                Logger.LogImportant(TAG + ".SaveAlrilixPin", ex.ToString());
                throw;
            }
        }

        private void EncryptAndSave(String pin, Cipher cipher, bool showMainPage)
        {
            var (encryptedPin, iv) = CryptoObjectHelper.TryEncrypt(pin, cipher);
            SecureStorage ss = SecureStorage.getInstance();
            ss.SetSecuredBiometricsPinData(encryptedPin);
            ss.SetSecuredBiometricsPinIv(iv);
            // The flag is set only after both ciphertext and IV are stored; if TryEncrypt throws,
            // nothing is written.
            ss.SetBiometricsSet(true);
            PlatformTools.Get().ShowToast(Translation.t("BIOMETRICS_MESSAGE_SET"), false, true);

            if (showMainPage)
            {
                TokenController.getInstance().selectMainMenu();
            }
            else
            {
                TokenController.getInstance().selectSettingsMenu();
            }
        }

        public async Task<BiometricsResult> GetAlrilixPin()
        {
            try
            {
                // Starts at zero with a maximum of one, so WaitAsync below blocks until a dialog
                // event releases it.
                var signal = new SemaphoreSlim(0, 1);
                Cipher cipher = CryptoObjectHelper.CreateCipher();
                biometricsFragment = new BiometricsDialogFragment(this, cipher);
                SecureStorage ss = SecureStorage.getInstance();
                byte[] data = ss.GetSecuredBiometricsPinData();
                byte[] iv = ss.GetSecuredBiometricsPinIv();

                var biometricsResult = new BiometricsResult();
                // Uses the IV saved by EncryptAndSave; the ciphertext read with it is decrypted
                // only after a successful scan.
                cryptoObjectHelper.InitCipherDe(cipher, iv);
                biometricsFragment.AuthenticatedEvent += delegate (object sender)
                {
                    try
                    {
                        biometricsResult.Pin = CryptoObjectHelper.TryDecrypt(data, cipher);
                        biometricsResult.Result = BiometricsResults.Success;
                        signal.Release();
                    }
                    catch (Exception)
                    {
                        TokenController.getInstance().showError(Translation.t("BIOMETRICS_ERROR_DECRYPTION"), "GetAlrilixPin.AuthenticatedEvent", -1);
                        biometricsResult.Result = BiometricsResults.Error;
                        signal.Release();
                    }
                };

                biometricsFragment.CanceledEvent += delegate (object sender, bool byUser)
                {
                    // byUser false covers missing fingerprint support and scan errors and is
                    // reported as Error; only the cancel button gives Cancel.
                    if (!byUser)
                    {
                        biometricsResult.Result = BiometricsResults.Error;
                    }
                    else
                    {
                        biometricsResult.Result = BiometricsResults.Cancel;
                    }

                    signal.Release();
                };

                var activity = (MainActivity)CrossCurrentActivity.Current.Activity;

                // The dialog is shown only once App.IsInForeground is true, polling every 1 ms
                // until then.
                while(!App.IsInForeground)
                {
                    Console.WriteLine("waiting 1 ms");
                    await Task.Delay(1);
                }
                biometricsFragment.Show(activity.FragmentManager, DIALOG_FRAGMENT_TAG);
                // Resumes after an event handler has filled biometricsResult and released the
                // semaphore.
                await signal.WaitAsync();
                return biometricsResult;
            }
            catch (Exception ex)
            {
                Logger.LogImportant(TAG + ".GetAlrilixPin", ex.ToString());
                throw;
            }
        }

        public bool IsHardwareDetected()
        {
            if (!isHardwareDetected.HasValue)
            {
                try
                {
                    // On M and later the framework manager answers; below M, where
                    // fingerprintManager is null, FingerprintManagerCompat is asked instead.
                    if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                    {
                        isHardwareDetected = fingerprintManager.IsHardwareDetected;
                    }
                    else
                    {
                        isHardwareDetected = FingerprintManagerCompat.From(context).IsHardwareDetected;
                    }
                }
                catch (Exception e)
                {
                    Logger.LogImportant(TAG + ".IsHardwareDetected", e.ToString());
                    // Cached as false, so a failing check is not retried.
                    isHardwareDetected = false;
                }
            }

            return isHardwareDetected.Value;
        }

        public void DeleteKey()
        {
            // CheckSettings is non-empty only when the secure lock screen or an enrolled finger is
            // missing, so only then is the keystore key removed. The stored data, IV and flag
            // below are cleared whatever it reports.
            if (CheckSettings()?.Length > 0) // Avoiding wrapping everything above with try-catch, and also it's shorter
            {
                CryptoObjectHelper.DeleteKey();
            }
            SecureStorage ss = SecureStorage.getInstance();
            ss.SetSecuredBiometricsPinData(new byte[0]);
            ss.SetSecuredBiometricsPinIv(new byte[0]);
            ss.SetBiometricsSet(false);
        }

        public DeviceAuthType GetDeviceAuthType()
        {
            if (deviceAuthType != null)
            {
                return deviceAuthType.Value;
            }

            // Only two outcomes exist: None without fingerprint hardware, and Fingerprint
            // otherwise.
            if (!IsHardwareDetected())
            {
                deviceAuthType = DeviceAuthType.None;
            }
            else
            {
                deviceAuthType = DeviceAuthType.Fingerprint;
            }

            return deviceAuthType.Value;
        }
    }
}
