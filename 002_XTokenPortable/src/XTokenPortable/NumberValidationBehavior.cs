/*
 * Keeps an Entry's text limited to the ASCII digits 0 to 9. When a change brings in any other
 * character, the previous text is written back, so "12" followed by a typed "a" stays "12".
 */
using Xamarin.Forms;

namespace XTokenPortable
{
    public class NumberValidationBehavior : Behavior<Entry>
    {
        protected override void OnAttachedTo(Entry bindable)
        {
            bindable.TextChanged += HandleTextChanged;
            base.OnAttachedTo(bindable);
        }

        protected override void OnDetachingFrom(Entry bindable)
        {
            bindable.TextChanged -= HandleTextChanged;
            base.OnDetachingFrom(bindable);
        }

        void HandleTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!IsNumeric(e.NewTextValue))
            {
                ((Entry)sender).Text = e.OldTextValue;
            }
        }

        static bool IsNumeric(string text)
        {
            if (text != null)
            {
                foreach (char c in text)
                {
                    // Null or empty text passes, so clearing the field is allowed.
                    if (c < '0' || c > '9')
                        return false;
                }
            }
            return true;
        }
    }
}
