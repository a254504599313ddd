/*
 * Gives a forms button native Android state lists, so its background and text colors for pressed,
 * enabled and disabled states come from the ThemeHelper singleton. Both lists are set once, when
 * the native control exists, and Android then switches colors itself as the button's state
 * changes.
 */
using Android.Content.Res;
using Android.Graphics.Drawables;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using XTokenPortable;

[assembly: ExportRenderer(typeof(ButtonWithDisabledColors), typeof(XToken.Droid.ButtonWithDisabledColorsRenderer))]

namespace XToken.Droid {
    public class ButtonWithDisabledColorsRenderer : ButtonRenderer {
        public ButtonWithDisabledColorsRenderer(Android.Content.Context context) : base(context) {
        }

        //This function gets called whenever the Native Control is created
        protected override void OnElementChanged(ElementChangedEventArgs<Button> args) {
            base.OnElementChanged(args);

            if(Control != null) {
                SetBackgroundColorsForStates();
                SetTextColorsForStates();
            }
        }

        private void SetBackgroundColorsForStates() {
            ThemeHelper th = ThemeHelper.getInstance();
            // Android picks the first entry whose states all match, so order matters: pressed gets
            // the highlight, enabled gets the active color, and the empty state set catches
            // everything else, which means disabled.
            var sld = new StateListDrawable();
            sld.AddState(new[] { Android.Resource.Attribute.StatePressed }, new ColorDrawable(th.ActiveColorHighlighted.ToAndroid()));
            sld.AddState(new[] { Android.Resource.Attribute.StateEnabled }, new ColorDrawable(th.ActiveColor.ToAndroid()));
            sld.AddState(new int[] { }, new ColorDrawable(th.DisabledButtonBackgroundColor.ToAndroid()));

            Control.SetBackground(sld);
        }

        private void SetTextColorsForStates() {
            ThemeHelper th = ThemeHelper.getInstance();
            var states = new int[][] {
                new[] { Android.Resource.Attribute.StatePressed },
                new[] { Android.Resource.Attribute.StateEnabled },
                new int[] { }
            };
            // Colors match the states above by index; pressed and enabled share the same text
            // color.
            var colors = new int[] {
                (int)th.ButtonTextColor.ToAndroid(),
                (int)th.ButtonTextColor.ToAndroid(),
                (int)th.DisabledButtonTextColor.ToAndroid()
            };
            Control.SetTextColor(new ColorStateList(states, colors));
        }
    }
}
