/*
 * Supports translated text in XAML bindings. GUITranslator is a lazily created singleton whose
 * Translate property holds fixed text. Raising PropertyChanged for that property makes bindings on
 * it re-evaluate. TranslateConverter then ignores the bound value and looks up the converter
 * parameter as a translation key. TranslateValueConverter uses the bound value itself as the key,
 * and both converters reject converting back.
 */
using System.ComponentModel;
using com.alrilix.tokenlib.config;
using Xamarin.Forms;

namespace XTokenPortable
{
    public class GUITranslator : INotifyPropertyChanged
    {
        public string Translate { get; set; }

        protected GUITranslator()
        {
            Translate = "!!!";
        }

        private static GUITranslator instance = null;

        public static GUITranslator GetInstance()
        {
            if (instance == null)
            {
                instance = new GUITranslator();
            }
            return instance;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            // Copying the handler to a local keeps a subscriber that is removed in between from
            // causing a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Call after the active language changes so that bindings going through the converter
        /// fetch fresh strings.
        /// </summary>
        public void ReloadStrings()
        {
            OnPropertyChanged("Translate");
        }

        public static TranslateConverter converter = new TranslateConverter();
    }

    public class TranslateConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Translation.t((string)parameter);
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }

    public class TranslateValueConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Translation.t((string)value);
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }
}
