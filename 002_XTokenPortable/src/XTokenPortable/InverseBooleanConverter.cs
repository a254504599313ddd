/*
 * Value converter for one-way bindings that returns the negation of a boolean; converting back is
 * not supported.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace XTokenPortable
{
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType != typeof(bool))
            {
                throw new InvalidOperationException("The target must be a boolean");
            }

            // The value must be a non-null bool, otherwise the cast throws.
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
