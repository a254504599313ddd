namespace XTokenUI.Shared.GestureRecognizers
{
    /// <summary>
    /// Its command runs when a touch goes up from the view.
    /// </summary>
    public class ReleasedGestureRecognizer : CommandGestureRecognizer
    {
    }
}
