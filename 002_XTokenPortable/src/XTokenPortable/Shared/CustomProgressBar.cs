using System;
using Xamarin.Forms;

namespace XTokenUI.Shared
{
    /// <summary>
    /// Thin bar whose filled share shows the progress. The bar's own background is the track; the
    /// fill starts at the left, or at the right in RTL.
    /// </summary>
    public class CustomProgressBar : AbsoluteLayout
    {
        private readonly BoxView fill = new BoxView();

        public double Progress { get; private set; }

        public CustomProgressBar()
        {
            HeightRequest = 4;
            // Hidden until the page shows a code with it.
            IsVisible = false;
            Children.Add(fill, new Rectangle(0, 0, 0, 1), AbsoluteLayoutFlags.All);
        }

        /// <summary>
        /// The fill colour is bound by path, so it follows theme changes.
        /// </summary>
        public void Refresh(double progress, bool rtl, string colorBindingPath)
        {
            Progress = Math.Max(0, Math.Min(1, progress));
            fill.SetBinding(BoxView.ColorProperty, new Binding { Path = colorBindingPath });
            SetLayoutBounds(fill, new Rectangle(rtl ? 1 : 0, 0, Progress, 1));
        }
    }
}
