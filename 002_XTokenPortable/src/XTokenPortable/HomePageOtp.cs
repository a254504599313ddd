/*
 * Builds one token row of the home page as a borderless frame whose labels, colours and layout
 * direction are bound to the token given to the constructor. The row holds a name line (arrow,
 * name and a delete button, laid out in mirrored left-to-right and right-to-left copies), an
 * optional user line, an initially hidden OTP label and a progress bar. A tap on a collapsed row
 * asks the token controller to select the token, and a tap on an expanded row collapses it through
 * HideOTP. SetOtpData, ShowOTP, RefreshOTPDisplay, NeedsNewOtp and IsAutoChanging share the stored
 * validity window and OTP text and are called from outside the row. Holding the OTP label for 500
 * ms copies the code to the clipboard, and a shorter press is handled like a tap on the row.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TokenLib;
using Xamarin.Forms;
using TokenLib.Standard;
using XTokenUI.Shared;
using XTokenUI.Shared.GestureRecognizers;
using static XTokenPortable.HomePageViewModel;
using com.alrilix.tokenlib;
using com.alrilix.tokenlib.config;
using com.alrilix.tokenlib.storage;
using com.alrilix.tokencontroller;

namespace XTokenPortable
{
    public class HomePageOtp : Frame
    {
        /// <summary>
        /// Arrow for right-to-left layouts; ShowOTP and HideOTP rotate both arrows together, so
        /// whichever one is visible matches the row state.
        /// </summary>
        private Image arrowImage_rtl;
        private Image arrowImage;
        private OtpLabel otpLabel;
        /// <summary>
        /// Position passed to the token controller when a tap on this row selects the token.
        /// </summary>
        private int tokenIndex;

        // View parameters
        private const int arrowSize = 16;
        private const int padding = 15;
        private const int sidePadding = 10;
        private const int topOtpMargin = 10;

        // Font parameters
        private const int otpFontSize = 44;
        private const int nameFontSize = 18;
        private const int userFontSize = 12;        

        // OTP press parameter
        private const int longPressInMilliseconds = 500;

        // Rotation values
        private const int arrowRotation_closed = 180;
        private const int arrowRotation_opened = 0;

        // Fields
        private CancellationTokenSource tokenSource = new CancellationTokenSource();
        /// <summary>
        /// Delete icons and their buttons, one pair added by each CreateMenuButton call (two in
        /// all), so ShowMenuImages switches the LTR and RTL copies at once.
        /// </summary>
        private List<Image> menuImages = new List<Image>();
        private List<StackLayout> menuButtons = new List<StackLayout>();
        private IPlatformTools platformTools;
        private HomePage homePage;
        /// <summary>
        /// Validity window of the loaded OTP, set by SetOtpData and read by RefreshOTPDisplay,
        /// NeedsNewOtp and IsAutoChanging.
        /// </summary>
        private DateTime? validityBegin;
        private DateTime? validityEnd;
        /// <summary>
        /// Time of the latest press on the OTP label; OnOtpLabelReleased compares it with the
        /// release time to tell a tap from a long press.
        /// </summary>
        private DateTime otpPressBegin;
        private CancellationTokenSource otpCopyCancellationTokenSource;
        private CustomProgressBar progressBar;


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="token"></param>
        /// <param name="index"></param>
        /// <param name="homePage"></param>
        public HomePageOtp(Token token, int index, HomePage homePage)
        {
            this.homePage = homePage;
            platformTools = DependencyService.Get<IPlatformTools>();
            tokenIndex = index;

            // Binding paths set below and in the helper methods, such as Theme.BorderColor or
            // Name, resolve against this token.
            BindingContext = token;
            Padding = 0;
            Margin = 0;
            HasShadow = false;

            // Bindings

            SetBinding(Frame.BackgroundColorProperty, new Binding { Path = "Theme.BackgroundColorItem" });
            SetBinding(Frame.BorderColorProperty, new Binding { Path = "Theme.BorderColor" });

            Content = CreateVerticalStackLayout();
        }


        /// <summary>
        /// Creates the vertical stack layout of the token item
        /// </summary>
        private StackLayout CreateVerticalStackLayout()
        {
            StackLayout verticalStackLayout = new StackLayout();
            
            // Events
            verticalStackLayout.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(OnTouch) });

            // Automation ID (mobile UI tests)
            verticalStackLayout.AutomationId = "TokenItem";

            // General properties
            verticalStackLayout.Orientation = StackOrientation.Vertical;
            verticalStackLayout.Padding = 0;
            verticalStackLayout.Spacing = 0;
            verticalStackLayout.Margin = 0;

            verticalStackLayout.Children.Add(CreateWrapperWithPadding());

            return verticalStackLayout;
        }


        /// <summary>
        /// Creates the inner wrapper of the stack layout of the token item.
        /// </summary>
        private StackLayout CreateWrapperWithPadding()
        {
            StackLayout verticalStackLayout = new StackLayout();

            // General properties
            verticalStackLayout.Orientation = StackOrientation.Vertical;
            verticalStackLayout.Padding = new Thickness(sidePadding, padding, sidePadding, padding);
            verticalStackLayout.Spacing = 0;
            verticalStackLayout.Margin = 0;

            verticalStackLayout.Children.Add(CreateNameLine());

            // User
            Label labelUser = new Label() { FontSize = userFontSize, Margin = 0 };
            labelUser.SetBinding(Label.TextProperty, new Binding { Path = "User" });
            labelUser.SetBinding(Label.TextColorProperty, new Binding { Path = "Theme.TextColor" });
            labelUser.SetBinding(Label.HorizontalOptionsProperty, new Binding { Path = "Theme.LTR_Start" });
            // The user line appears only while the token's UserVisible value is true.
            labelUser.SetBinding(Label.IsVisibleProperty, new Binding { Path = "UserVisible" });
            verticalStackLayout.Children.Add(labelUser);

            // OTP
            otpLabel = new OtpLabel()
            {
                Text = "",
                FontSize = otpFontSize,
                IsVisible = false,
                Margin = 0,
                FontAttributes = FontAttributes.Bold
            };

            // Bindings
            otpLabel.SetBinding(Label.TextColorProperty, new Binding { Path = "Theme.ActiveColor" });
            otpLabel.SetBinding(Label.HorizontalOptionsProperty, new Binding { Path = "Theme.LTR_Start" });

            // Both recognizers are needed: the press starts the long-press timer, and the release
            // decides whether the touch was only a short tap.
            otpLabel.GestureRecognizers.Add(new PressedGestureRecognizer() { Command = new Command(OnOtpLabelPress) });
            otpLabel.GestureRecognizers.Add(new ReleasedGestureRecognizer() { Command = new Command(OnOtpLabelReleased) });

            verticalStackLayout.Children.Add(otpLabel);

            // Progress Bar
            progressBar = new CustomProgressBar();
            progressBar.SetBinding(Frame.BackgroundColorProperty, new Binding { Path = "Theme.ProgressBarBackgroundColor" });
            verticalStackLayout.Children.Add(progressBar);


            // Fonts are set per platform; any other platform keeps the default fonts.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    labelUser.FontFamily = "San Francisco";
                    break;
                case Device.Android:
                    labelUser.FontFamily = "Roboto";
                    otpLabel.FontFamily = "Roboto";
                    break;
                default:
                    break;
            }
            return verticalStackLayout;
        }

        /// <summary>
        /// Creates the line of name, arrow and menu button.
        /// </summary>
        private StackLayout CreateNameLine()
        {
            StackLayout nameLineStackLayout = new StackLayout
            {
                Padding = 0,
                Margin = 0,
                Spacing = 0,
                Orientation = StackOrientation.Horizontal
            };


            // Right-to-left order is menu, expander, arrow, then name, and the left-to-right group
            // below mirrors it; the RTL_True and LTR_True bindings keep only one group visible.
            StackLayout menuButtonRtl = CreateMenuButton(); // RTL
            menuButtonRtl.SetBinding(VisualElement.IsVisibleProperty, new Binding { Path = "Theme.RTL_True" });
            nameLineStackLayout.Children.Add(menuButtonRtl);
            BoxView expanderRtl = CreateExpander();
            expanderRtl.SetBinding(VisualElement.IsVisibleProperty, new Binding { Path = "Theme.RTL_True" });
            nameLineStackLayout.Children.Add(expanderRtl);
            arrowImage_rtl = CreateArrowImage();
            arrowImage_rtl.SetBinding(VisualElement.IsVisibleProperty, new Binding { Path = "Theme.RTL_True" });
            nameLineStackLayout.Children.Add(arrowImage_rtl);

            Label labelName = new Label() { FontSize = nameFontSize, Margin = 0, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center, };
            labelName.SetBinding(Label.TextProperty, new Binding { Path = "Name" });
            labelName.SetBinding(Label.TextColorProperty, new Binding { Path = "Theme.TextColor" });
            labelName.SetBinding(Label.HorizontalOptionsProperty, new Binding { Path = "Theme.LTR_Start" });
            nameLineStackLayout.Children.Add(labelName);

            arrowImage = CreateArrowImage();
            arrowImage.SetBinding(VisualElement.IsVisibleProperty, new Binding { Path = "Theme.LTR_True" });
            nameLineStackLayout.Children.Add(arrowImage);
            // FillAndExpand lets this zero-size box take the free width, which pushes the menu
            // button to the far edge of the line.
            BoxView expanderLtr = CreateExpander();
            expanderLtr.SetBinding(VisualElement.IsVisibleProperty, new Binding { Path = "Theme.LTR_True" });
            nameLineStackLayout.Children.Add(expanderLtr);
            StackLayout menuButtonLtr = CreateMenuButton();  // LTR
            menuButtonLtr.SetBinding(VisualElement.IsVisibleProperty, new Binding { Path = "Theme.LTR_True" });
            nameLineStackLayout.Children.Add(menuButtonLtr);

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    labelName.FontFamily = "San Francisco";                    
                    break;
                case Device.Android:
                    labelName.FontFamily = "Roboto";                    
                    break;
                default:
                    break;
            }

            return nameLineStackLayout;
        }

        /// <summary>
        /// Creates an arrow image.
        /// </summary>
        private Image CreateArrowImage()
        {
            // New arrows start at the closed rotation of 180 degrees, and ShowOTP turns them to 0.
            return new Image
            {
                Source = "token_arrow.png",
                WidthRequest = arrowSize,
                HeightRequest = arrowSize,
                Margin = new Thickness(sidePadding, 0, sidePadding, 0),
                VerticalOptions = LayoutOptions.Center,
                Rotation = arrowRotation_closed,
            };
        }

        /// <summary>
        /// Creates a menu button.
        /// </summary>
        private StackLayout CreateMenuButton()
        {
            // The button starts disabled with a transparent icon, so taps do nothing until
            // ShowMenuImages(true) runs from ShowOTP.
            StackLayout menuButtonStackLayout = new StackLayout
            {
                Margin = 0,
                Padding = 4,
                Spacing = 0,
                IsEnabled = false
            };

            // Events
            menuButtonStackLayout.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(DoDelete) });


            Image deleteImage = new Image
            {
                Source = "token_delete.png",
                WidthRequest = arrowSize,
                HeightRequest = arrowSize,
                Margin = 0,
                VerticalOptions = LayoutOptions.Center,
                AutomationId = "TokenMenuButton",
                Opacity = 0
            };
            menuButtonStackLayout.Children.Add(deleteImage);
            menuImages.Add(deleteImage);

            menuButtons.Add(menuButtonStackLayout);

            return menuButtonStackLayout;
        }

        /// <summary>
        /// Creates an expander view.
        /// </summary>
        private BoxView CreateExpander()
        {
            return new BoxView
            {
                WidthRequest = 0,
                HeightRequest = 0,
                Margin = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
        }

        /// <summary>
        /// Settings menu handlers
        /// </summary>

        private void DoDelete()
        {
            // Demo tokens are never removed: the user gets a notification and no prompt appears.
            if (TokenInfo.IsDemoToken((BindingContext as Token).Id))
            {
                var message = string.Format(Translation.t("MESSAGE_DEMO_TOKEN_CANT_BE_DELETED"));
                TokenController.getInstance().showNotification(message, "", TokenController.CALLBACK_NOTHING);
                return;
            }
            string deleteMessage = Translation.t("MESSAGE_DELETE_TOKEN");
            string title = "";
            string positiveButtonTitle = Translation.t("MENU_REMOVE");
            string negativeButtonTitle = Translation.t("MENU_KEEP");
            // The callback's result is true when the remove button is chosen; keep or dismiss
            // leaves the token in place.
            TokenController.getInstance().showPrompt(deleteMessage, title, positiveButtonTitle, negativeButtonTitle, (bool result) =>
            {
                if (result)
                {
                    // Remove token
                    if (!SecureStorage.getInstance().isLocked())
                        homePage.Remove((BindingContext as Token).Id);
                };
            });
        }

        
        /// <summary>
        /// Selects the token when an OTP release happens too quickly for copying to happen.
        /// </summary>
        private void OnOtpLabelReleased(object obj)
        {
            // debounce if this is a short press
            
            if (otpPressBegin.AddMilliseconds(longPressInMilliseconds) > DateTime.UtcNow)
            {
                otpCopyCancellationTokenSource.Cancel(); // fail starting the copy process
                OnTouch();
            }
        }

        /// <summary>
        /// Copies the OTP value of the token to the clipboard.
        /// </summary>
        private async void OnOtpLabelPress(object obj)
        {
            // The press time and a fresh cancellation source are stored before waiting, because
            // the release handler reads both.
            otpPressBegin = DateTime.UtcNow;
            otpCopyCancellationTokenSource = new CancellationTokenSource();

            // After the 500 ms delay, the clipboard and toast work is posted to the main thread,
            // since it touches the label and platform UI.
            await Task.Delay(longPressInMilliseconds, otpCopyCancellationTokenSource.Token).ContinueWith(t =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Nothing is copied while the label is empty, as it is after HideOTP.
                    if (otpLabel.Text.Length > 0)
                    {
                        try
                        {
                            IPlatformTools tools = PlatformTools.Get();
                            // Spaces are removed before copying, so a displayed "123 456" lands on
                            // the clipboard as "123456".
                            tools.SetTextToClipboard(otpLabel.Text.Replace(" ", String.Empty));
                            tools.ShowToast(Translation.t("MESSAGE_OTP_COPIED"), false, true);
                            tools.Vibrate();
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("Error in OnOtpLabelPress: " + ex);
                        }
                    }
                });
            });
        }

        /// <summary>
        /// Tap on the frame
        /// If OTP is displayed, hides it. Otherwise, displays the OTP for this item.
        /// </summary>
        private void OnTouch()
        {
            // The OTP label's visibility is the row's expanded state.
            if (!otpLabel.IsVisible)
            {
                // Selection goes through the token controller; OnTouch itself neither loads nor
                // shows the OTP.
                TokenController.getInstance().selectToken(tokenIndex, false);
            }
            else
            {
                HideOTP();
            }
        }

        /// <summary>
        /// Loads the OTP value of the token.
        /// </summary>
        /// <param name="otpString"></param>
        /// <param name="validityBegin"></param>
        /// <param name="validityEnd"></param>
        public void SetOtpData(string otpString, DateTime? validityBegin, DateTime? validityEnd)
        {
            // The window and text are stored without changing visibility; ShowOTP reveals them.
            this.validityBegin = validityBegin;
            this.validityEnd = validityEnd;
            otpLabel.Text = otpString;
        }

        /// <summary>
        /// Displays the OTP of the token.
        /// </summary>
        public void ShowOTP()
        {
            // Border color
            SetBinding(Frame.BorderColorProperty, new Binding { Path = "Theme.ActiveColor" });

            //Margin top
            otpLabel.Margin = new Thickness(0, topOtpMargin, 0, 0);

            // Show OTP
            otpLabel.IsVisible = true;

            // On iOS, an OTP label that has no font family yet gets San Francisco when it is first
            // shown.
            if (Device.RuntimePlatform == Device.iOS && otpLabel.FontFamily == null)
            {
                otpLabel.FontFamily = "San Francisco";
            }

            // Show progress bar
            progressBar.IsVisible = true;

            arrowImage.Rotation = arrowRotation_opened;
            arrowImage_rtl.Rotation = arrowRotation_opened;

            // Expand the menu
            ShowMenuImages(true);
        }

        public void RefreshOTPDisplay()
        {
            // Fraction of the validity window already used. Both bounds must be set, or .Value
            // throws. Example: begin 0 s, end 30 s, now 28 s gives 28000/30000 ≈ 0.93, which is
            // above 0.9, so the warning colour is chosen.
            var timeProgress = (DateTime.UtcNow - validityBegin.Value).TotalMilliseconds / (validityEnd.Value - validityBegin.Value).TotalMilliseconds;
            string progressColor;

            if (timeProgress > 0.9)
                progressColor = "Theme.WarningColor";
            else
                progressColor = "Theme.ActiveColor";
            // The same theme path string colours the OTP text and is handed to the progress bar
            // together with the current RTL flag.
            otpLabel.SetBinding(Label.TextColorProperty, new Binding { Path = progressColor });
            progressBar.Refresh(timeProgress, ThemeHelper.getInstance().RTL, progressColor);
        }

        public bool NeedsNewOtp()
        {
            // A null bound makes its lifted comparison false, so with no window at all this
            // returns false. Otherwise it is true before the window starts or at and after its
            // end.
            return DateTime.UtcNow < validityBegin || DateTime.UtcNow >= validityEnd;
        }

        public bool IsAutoChanging()
        {
            // True only when SetOtpData received both bounds, which RefreshOTPDisplay needs.
            return validityBegin.HasValue && validityEnd.HasValue;
        }

        /// <summary>
        /// Hides the OTP of the token.
        /// </summary>
        private void HideOTP()
        {
            // Reverses ShowOTP: border colour, arrow rotation, OTP text and visibility, progress
            // bar and menu.
            SetBinding(Frame.BorderColorProperty, new Binding { Path = "Theme.BorderColor" });
            arrowImage.Rotation = arrowRotation_closed;
            arrowImage_rtl.Rotation = arrowRotation_closed;


            otpLabel.Text = ""; // Don*t keep the OTP value anywhere - security reasons. 
            otpLabel.IsVisible = false;

            // Hide progress bar
            progressBar.IsVisible = false;

            // Collapse the menu
            ShowMenuImages(false);
        }

        /// <summary>
        /// Public wrapper that runs the same HideOTP steps for callers outside the row.
        /// </summary>
        public void HideOTPFast()
        {
            // Hide the OTP
            HideOTP();
        }

        /// <summary>
        /// Disables/enables editing for this item.
        /// </summary>
        /// <param name="show"></param>
        private void ShowMenuImages(bool show)
        {
            // Enabling the buttons and making the icons opaque together keeps a hidden icon from
            // taking taps.
            foreach (StackLayout menuButton in menuButtons)
            {
                menuButton.IsEnabled = show;
            }
            foreach (Image image in menuImages)
            {
                image.Opacity = show ? 1 : 0;
            }
        }             
    }
}
