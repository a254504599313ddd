/*
 * Base of the pressed and released recognizers: it keeps a Command and its CommandParameter as
 * bindable properties, so they can be data-bound like any Element property. It holds no touch
 * handling of its own and only stores what a touch should run.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace XTokenUI.Shared.GestureRecognizers
{
    /// <summary>
    /// Holds the command that the platform renderer runs, with CommandParameter, on a touch.
    /// </summary>
    public abstract class CommandGestureRecognizer : Element, IGestureRecognizer
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(CommandGestureRecognizer));

        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(CommandGestureRecognizer));

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }
    }
}
