namespace XTokenUI.Shared.GestureRecognizers
{
    /// <summary>
    /// Its command runs when a touch goes down on the view.
    /// </summary>
    public class PressedGestureRecognizer : CommandGestureRecognizer
    {
    }
}
