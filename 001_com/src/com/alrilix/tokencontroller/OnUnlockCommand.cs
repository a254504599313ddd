/*
 * Lists the actions that can follow a PIN unlock; TokenViewInterface.getCurrentPin takes one.
 * Explicit numbers keep each member's integer value fixed if members are reordered.
 */
namespace com.alrilix.tokencontroller
{
    public enum OnUnlockCommand
    {
        SelectMainMenu = 0,
        ShowBiometricsWelcomeScreen = 1,
        SavePinWithBiometrics = 2,
        SetBiometricsSetToFalse = 3,
        SelectChangePin = 4,

        RemovePin = 5,
        AddToken = 6,
        RemoveToken = 7,
        ApprovePushAuth = 8,
        Nothing = 9,
        CheckCredentialsWithBiometrics = 10,
        ImportSecret = 11,
        AllowBeginExport = 12,
        AllowBeginDataMigration = 13,
        AllowRequestExportSecret = 14
    }
}
