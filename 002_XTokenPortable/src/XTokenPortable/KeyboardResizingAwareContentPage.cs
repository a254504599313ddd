/*
 * A plain content page that adds no behaviour of its own.
 */
using Xamarin.Forms;

namespace XTokenPortable
{
    public class KeyboardResizingAwareContentPage : ContentPage
    {
        public KeyboardResizingAwareContentPage()
        {
            
        }
    }
}
