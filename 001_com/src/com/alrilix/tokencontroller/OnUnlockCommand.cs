namespace com.alrilix.tokencontroller
{
    /// <summary>
    /// Passed to TokenViewInterface.getCurrentPin. The numeric values are explicit.
    /// </summary>
    public enum OnUnlockCommand
    {
        SelectMainMenu = 0,
        ShowBiometricsWelcomeScreen = 1,
        SavePinWithBiometrics = 2,
        SetBiometricsSetToFalse = 3,
        SelectChangePin = 4,

        RemovePin = 5,
        AddToken = 6,
        RemoveToken = 7
    }
}
