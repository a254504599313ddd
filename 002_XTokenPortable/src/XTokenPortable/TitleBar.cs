/*
 * Builds a horizontal title bar with a logo between two padded button wrappers, binding colors,
 * alignment, rotation and visibility to Theme properties of the inherited binding context. Both
 * button images are kept in lists so the write-only setters and the tap event apply to the left
 * and right copies at once. The images stay fully transparent until a handler is attached through
 * ButtonImageTapped. Attaching one wires a tap recognizer onto each wrapper and makes the images
 * visible.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace XTokenPortable
{
    public class TitleBar : StackLayout
    {
        /// <summary>
        /// Sets the same source on both button images; there is no getter.
        /// </summary>
        public string ButtonImageSource
        {
            set
            {
                foreach (var buttonImage in buttonImages)
                {
                    buttonImage.Source = value;
                }
            }
        }

        public string ButtonImageAutomationId
        {
            set
            {
                foreach (var buttonImageWrapper in buttonImageWrappers)
                {
                    buttonImageWrapper.AutomationId = value;
                }
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so these lists already exist when
        /// the constructor's helper methods add to them.
        /// </summary>
        private List<StackLayout> buttonImageWrappers = new List<StackLayout>();
        private List<Image> buttonImages = new List<Image>();

        public TitleBar()
        {
            Orientation = StackOrientation.Horizontal;
            SetBinding(BackgroundColorProperty, new Binding("Theme.TitleBackgroundColor"));

            StackLayout leftWrapper = CreateButtonImageWrapper();
            leftWrapper.HorizontalOptions = LayoutOptions.Start;
            // The left button shows only for left-to-right text and the right button only
            // for right-to-left, so one button appears on the leading side.
            leftWrapper.SetBinding(IsVisibleProperty, new Binding("Theme.LTR_True"));
            Children.Add(leftWrapper);


            Image logoImage = CreateLogoImage();
            logoImage.SetBinding(HorizontalOptionsProperty, new Binding("Theme.LTR_Start_And_Expand"));
            Children.Add(logoImage);



            StackLayout rightWrapper = CreateButtonImageWrapper();
            rightWrapper.HorizontalOptions = LayoutOptions.End;
            rightWrapper.SetBinding(IsVisibleProperty, new Binding("Theme.RTL_True"));
            Children.Add(rightWrapper);

        }

        private StackLayout CreateButtonImageWrapper ()
        {
            StackLayout wrapper = new StackLayout();
            // The tap recognizer sits on the wrapper rather than the image, so this padding
            // extends the tappable area 10 units around the image on every side.
            wrapper.Padding = new Thickness(10.0);
            wrapper.Children.Add(CreateButtonImage());
            buttonImageWrappers.Add(wrapper);
            return wrapper;
        }


        private Image CreateButtonImage()
        {
            Image image = new Image();
            // Kept invisible until a tap handler is attached.
            image.Opacity = 0.0;
            image.SetBinding(RotationProperty, new Binding("Theme.LTR_Rotation"));
            buttonImages.Add(image);
            return image;
        }

        private Image CreateLogoImage()
        {
            Image image = new Image();
            image.SetBinding(BackgroundColorProperty, new Binding("Theme.TitleBackgroundColor"));
            image.Source = "title_logo.png";
            image.VerticalOptions = LayoutOptions.Center;
            return image;
        }

        public event EventHandler ButtonImageTapped
        {
            add
            {
                foreach (var buttonImageWrapper in buttonImageWrappers)
                {
                    // Clearing first means each add replaces the earlier recognizer, so only the
                    // most recently attached handler fires.
                    buttonImageWrapper.GestureRecognizers.Clear();
                    TapGestureRecognizer recognizer = new TapGestureRecognizer();
                    recognizer.Tapped += value;
                    buttonImageWrapper.GestureRecognizers.Add(recognizer);
                }

                foreach (var buttonImage in buttonImages)
                {
                    buttonImage.Opacity = 1.0;
                }

            }
            remove
            {

            }
        }


    }
}
