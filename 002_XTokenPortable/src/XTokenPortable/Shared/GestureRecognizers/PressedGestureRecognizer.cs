using System.Windows.Input;
using Xamarin.Forms;

namespace XTokenUI.Shared.GestureRecognizers
{
    /// <summary>
    /// Holds the command that the platform renderer runs, with CommandParameter, when a touch
    /// goes down on the view.
    /// </summary>
    public class PressedGestureRecognizer : Element, IGestureRecognizer
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(PressedGestureRecognizer));

        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(PressedGestureRecognizer));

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
