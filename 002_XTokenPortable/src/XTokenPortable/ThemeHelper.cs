/*
 * Lazily created singleton that converts the Theme singleton's integer colours into Xamarin.Forms
 * colours and supplies mirrored layout values for right-to-left text. Colour properties read
 * currentTheme on every get, so nothing is cached. ChangeTheme reloads theme data and then raises
 * PropertyChanged with an empty name, which bindings treat as all properties changed. Flipping RTL
 * raises the same signal, so every direction-dependent value is re-read together.
 */
using System.ComponentModel;
using com.alrilix.tokenlib.config;
using Xamarin.Forms;

namespace XTokenPortable
{
    public class ThemeHelper : INotifyPropertyChanged
    {
        private static ThemeHelper instance = null;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        private ThemeHelper()
        {
            currentTheme = Theme.getInstance();
        }

        public static ThemeHelper getInstance()
        {
            if (instance == null)
            {
                instance = new ThemeHelper();
            }
            return instance;
        }

        private Theme currentTheme;

        public Color TextColor { get => IntToColor(currentTheme.getColor("TEXT_COLOR")); }
        /// <summary>
        /// A fixed file name, implicitly converted to an ImageSource; it does not change with the
        /// theme.
        /// </summary>
        public ImageSource Logo { get => "logo.png"; }

        public Color BackgroundColor { get => IntToColor(currentTheme.getColor("BACKGROUND_COLOR")); }
        public Color BackgroundColorItem { get => IntToColor(currentTheme.getColor("BACKGROUND_COLOR_ITEM")); }
        public Color BorderColor { get => IntToColor(currentTheme.getColor("BORDER_COLOR")); }
        public Color ActiveColor { get => IntToColor(currentTheme.getColor("ACTIVE_COLOR")); }
        public Color ActiveColorHighlighted { get => IntToColor(currentTheme.getColor("ACTIVE_COLOR_HIGHLIGHTED")); }
        public Color WarningColor { get => IntToColor(currentTheme.getColor("WARNING_COLOR")); }

        public Color SystemBarBackgroundColor { get => IntToColor(currentTheme.getColor("SYSTEM_BAR_BACKGROUND_COLOR")); }
        public Color TitleBackgroundColor { get => IntToColor(currentTheme.getColor("TITLE_BACKGROUND_COLOR")); }
        public Color SeparatorColor { get => IntToColor(currentTheme.getColor("SEPARATOR_COLOR")); }
        public Color ProgressBarBackgroundColor { get => IntToColor(currentTheme.getColor("PROGRESS_BAR_BACKGROUND_COLOR")); }
        public Color TextLinkColor { get => IntToColor(currentTheme.getColor("TEXT_LINK_COLOR")); }
        public Color InfoLabelColor { get => IntToColor(currentTheme.getColor("INFO_LABEL_COLOR")); }

        public Color ButtonTextColor { get => IntToColor(currentTheme.getColor("BUTTON_TEXT_COLOR")); }
        public Color DisabledButtonTextColor { get => IntToColor(currentTheme.getColor("DISABLED_BUTTON_TEXT_COLOR")); }
        public Color DisabledButtonBackgroundColor { get => IntToColor(currentTheme.getColor("DISABLED_BUTTON_BACKGROUND_COLOR")); }
        public Color ButtonAcceptColor { get => IntToColor(currentTheme.getColor("BUTTON_ACCEPT_COLOR")); }
        public Color ButtonDeclineColor { get => IntToColor(currentTheme.getColor("BUTTON_DECLINE_COLOR")); }

        public void ChangeTheme(string themeFileName)
        {
            currentTheme.loadThemeData(themeFileName);
            // An empty name marks every property as changed, so all bound colours refresh after
            // the reload.
            OnPropertyChanged("");
        }

        /// <summary>
        /// Unpacks an ARGB int. For example, 0x80FF0000 gives alpha 128/255 ≈ 0.502, red 1.0, green
        /// 0 and blue 0, which is half-transparent red.
        /// </summary>
        private Color IntToColor(int colInt)
        {
            int tmp = colInt;
            // 0xff000000 is a uint literal, so the AND is done in long; casting to uint before the
            // shift keeps alpha within 0..255 even when the int is negative.
            double alpha = ((uint)(tmp & 0xff000000) >> 24) / 255.0;
            double red = ((uint)(tmp & 0xff0000) >> 16) / 255.0;
            double green = ((uint)(tmp & 0xff00) >> 8) / 255.0;
            double blue = (uint)(tmp & 0xff) / 255.0;
            return new Color(red, green, blue, alpha);
        }

        private bool rtl;

        public bool RTL
        {
            get => rtl;
            set
            {
                // Notifies only on a real change, so setting the same value again triggers no
                // rebinding.
                if (value != rtl)
                {
                    rtl = value;
                    OnPropertyChanged("");
                }
            }
        }

        public bool RTL_True { get => rtl; }
        public bool LTR_True { get => !rtl; }

        public LayoutOptions LTR_Start { get => rtl ? LayoutOptions.End : LayoutOptions.Start; }

        public LayoutOptions LTR_Start_And_Expand { get => rtl ? LayoutOptions.EndAndExpand : LayoutOptions.StartAndExpand; }

        public TextAlignment LTR_TextStart { get => rtl ? TextAlignment.End : TextAlignment.Start; }
        public TextAlignment LTR_TextEnd { get => rtl ? TextAlignment.Start : TextAlignment.End; }

        /// <summary>
        /// The header columns swap with direction: a star column on the left and a fixed 100-unit
        /// column on the right, or the reverse.
        /// </summary>
        public GridLength LTR_PTA_Header_Left { get => rtl ? 100 : GridLength.Star; }
        public GridLength LTR_PTA_Header_Right { get => rtl ? GridLength.Star : 100; }

        public GridLength LTR_PTA_Info_Left { get => rtl ? GridLength.Star : GridLength.Auto; }
        public GridLength LTR_PTA_Info_Right { get => rtl ? GridLength.Auto : GridLength.Star; }

        /// <summary>
        /// Left and right padding swap with direction; Thickness takes left, top, right, bottom.
        /// </summary>
        public Thickness PTA_PadddingLabel { get => rtl ? new Thickness(5, 0, 16, 0) : new Thickness(16, 0, 5, 0); }
        public Thickness PTA_PadddingValue { get => rtl ? new Thickness(16, 0, 5, 0) : new Thickness(5, 0, 16, 0); }

        public int LTR_Column1 { get => rtl ? 1 : 0; }
        public int LTR_Column2 { get => rtl ? 0 : 1; }

        public double LTR_Rotation { get => rtl ? 180 : 0; }

        /// <summary>
        /// The X position of 0.95 or 0.05 mirrors the 80-by-80 button horizontally; Y stays at
        /// 0.95.
        /// </summary>
        public Rectangle FloatingButtonLayoutBounds { get => new Rectangle(rtl ? 0.05 : 0.95, 0.95, 80, 80); }

    }
}
