using Xamarin.Forms;

namespace XTokenUI.Shared
{
    /// <summary>
    /// The label that shows a token's OTP; its own type lets the platform renderer pick it out.
    /// </summary>
    public class OtpLabel : Label
    {
    }
}
