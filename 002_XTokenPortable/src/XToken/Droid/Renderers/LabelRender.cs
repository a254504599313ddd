/*
 * Android renderer for OtpLabel that turns raw touch events into PressedGestureRecognizer and
 * ReleasedGestureRecognizer commands. OnElementChanged subscribes to the native Touch event once,
 * on first attach, and only if the label already has one of these recognizers. Control_Touch then
 * runs the matching commands on finger down and up.
 */
using Android.Content;
using Android.Views;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using XTokenUI.Shared.GestureRecognizers;

[assembly: ExportRenderer(typeof(XTokenUI.Shared.OtpLabel), typeof(XToken.Droid.Renderers.LabelRender))]

namespace XToken.Droid.Renderers
{
    public class LabelRender : LabelRenderer
    {
        public LabelRender(Context context) : base(context)
        {
        }
        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);
            // A null OldElement marks the first attach. Recognizers added after this point are not
            // seen by the check.
            if (e.OldElement == null)
            {
                if (!e.NewElement.GestureRecognizers.Any())
                {
                    return;
                }
                // The type match is exact, so subclasses of the two recognizers don't trigger the
                // subscription.
                if (e.NewElement.GestureRecognizers.Any(x => x.GetType() == typeof(PressedGestureRecognizer) || x.GetType() == typeof(ReleasedGestureRecognizer)))
                {
                    Control.Touch += Control_Touch;
                }
            }
        }

        private void Control_Touch(object sender, Android.Views.View.TouchEventArgs e)
        {

            // Down runs the command of each PressedGestureRecognizer and Up runs that of each
            // ReleasedGestureRecognizer, passing its CommandParameter. Recognizers with no Command
            // are skipped, and other actions such as Move or Cancel do nothing.
            switch (e.Event.Action)
            {
                case MotionEventActions.Down:
                    foreach (var item in Element.GestureRecognizers.Where(x => x.GetType() == typeof(PressedGestureRecognizer)))
                    {
                        var recognizer = item as PressedGestureRecognizer;
                        if (recognizer != null && recognizer.Command != null)
                        {
                            recognizer.Command.Execute(recognizer.CommandParameter);
                        }
                    }
                    break;
                case MotionEventActions.Up:
                    foreach (var item in Element.GestureRecognizers.Where(x => x.GetType() == typeof(ReleasedGestureRecognizer)))
                    {
                        var recognizer = item as ReleasedGestureRecognizer;
                        if (recognizer != null && recognizer.Command != null)
                        {
                            recognizer.Command.Execute(recognizer.CommandParameter);
                        }
                    }
                    break;
            }
        }
    }
}
