/*
 * A content view that adds no behaviour of its own.
 */
using Xamarin.Forms;

namespace XTokenPortable
{
    public class PageFrame : ContentView
    {
        public PageFrame()
        {

        }
    }
}
