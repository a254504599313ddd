/*
 * Defines biometric outcome codes and device authentication kinds. It also defines the helper
 * contract through which a platform saves a PIN behind biometric checks and reads it back.
 * GetAlrilixPin is asynchronous and yields a BiometricsResult that pairs the PIN with one
 * BiometricsResults code; IPlatformTools.GetBiometricsHelper hands out the instance.
 */
using com.alrilix.tokenlib.commands.json;
using com.alrilix.tokenlib.storage;
using com.alrilix.tokenlib.utils;
using System;
using System.Threading.Tasks;

namespace TokenLib.Standard
{
    public enum BiometricsResults
    {
        Success = 0,
        Cancel = 1,
        CancelByUser = 2,
        AuthFailed = 3,
        BiometryLocked = 4,
        InvalidAppState = 5,
        Error = 6,
        Fallback = 7
    }

    public enum DeviceAuthType
    {
        None = 0,
        Passcode = 1,
        TouchId = 2,
        Fingerprint = 3,
        FaceId = 4
    }

    public interface IBiometricsHelper
    {
        String CheckSettings();

        void SaveAlrilixPin(string pin, bool showMainPage, Action OnCanceled);

        Task<BiometricsResult> GetAlrilixPin();

        bool IsHardwareDetected();

        void DeleteKey();
        DeviceAuthType GetDeviceAuthType();
    }
}
