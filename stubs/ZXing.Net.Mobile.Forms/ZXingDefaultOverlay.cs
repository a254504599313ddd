// Stand-in for ZXing.Net.Mobile.Forms (not served): the overlay drawn over the scanner view.
using System;
using Xamarin.Forms;

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingDefaultOverlay : Grid
    {
        public delegate void FlashButtonClickedDelegate(Button sender, EventArgs e);

        public event FlashButtonClickedDelegate FlashButtonClicked;

        public bool ShowFlashButton { get; set; }
    }
}
