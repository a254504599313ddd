using com.alrilix.tokencontroller;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace XTokenPortable
{
    /// <summary>
    /// A full-screen page shown when waiting for a possibly long-running task to complete.
    /// 
    /// @see com.alrilix.tokencontroller.TokenViewInterface#waitScreen(String)
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WaitPage : ContentPage
    {
        /// <summary>
        /// The navigation bar is hidden before InitializeComponent. The page draws its own
        /// TitleBar, whose back image raises Cancel.
        /// </summary>
        public WaitPage(WaitPageViewModel model)
        {
            NavigationPage.SetHasNavigationBar(this, false);

            InitializeComponent();

            // No navigation back button, so the title bar image is the page's own way out.
            NavigationPage.SetHasBackButton(this, false);
            
            this.BindingContext = model;
        }

        /// <summary>
        /// Only asks the controller to cancel; this handler does not pop the page.
        /// </summary>
        private void Cancel(object sender, System.EventArgs args)
        {
            TokenController.getInstance().cancelWaitScreen();
        }
    }

    /// <summary>
    /// Defines the logic layer functionality for wait page.
    /// </summary>
    public class WaitPageViewModel : ThemeTranslatedViewModel
    {
        /// <summary>
        /// Title
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// message
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// cancel button message
        /// </summary>
        public string Cancel { get; set; }
    }
}
