using System;
using System.Threading.Tasks;
using TokenLib.Standard;
using Xamarin.Forms;

using static com.alrilix.tokencontroller.TokenController;

namespace XTokenPortable
{
    /// <summary>
    /// Navigation container whose root is always the HomePage built from the given view model.
    /// </summary>
    public class ALRILIXNavigationPage : NavigationPage
    {
        private HomePage homePage;
        public ALRILIXNavigationPage(HomePageViewModel homeVM)
            : base(new HomePage (homeVM))
        {
            // Right after the base constructor the root HomePage is the only page, so CurrentPage
            // is that page.
            homePage = CurrentPage as HomePage;

            // themes (do not change by data binding)
            this.BarTextColor = Color.White;
            // The background follows the theme binding; the bar text colour is fixed.
            this.SetBinding (VisualElement.BackgroundColorProperty, new Binding ("Theme.BackgroundColor"));

            this.BindingContext = new ThemeTranslatedViewModel ();
        }

        public HomePage GetHomePage()
        {
            return homePage;
        }

        public async Task ShowMainMenu(bool animated = true)
		{
            await GoToRoot(animated);
		}

        public async Task ShowSettings()
        {
            await GoToRootOrPage<SettingsPage>(true);
        }

        public void UpdateLanguage()
        {
            homePage.UpdateLanguage ();
        }

        /// <summary>
        /// Try to go back to the root or a specified page, popping page as necessary (if not exists, then go to root)
        /// </summary>
        /// <returns>The specified page if it was found, otherwise null</returns>
        public async Task<T> GoToRootOrPage<T>(bool animated) where T : class
        {
            try
            {
                // Modal pages sit above the navigation stack, so they are searched first,
                // top-down. A modal matching T, directly or as a NavigationPage's current page, is
                // returned without popping.
                while (Navigation.ModalStack.Count != 0)
                {
                    var modalMatch = CastPageTo<T>(Navigation.ModalStack[Navigation.ModalStack.Count - 1]);
                    if (modalMatch != null)
                        return modalMatch;
                    await Navigation.PopModalAsync(animated);
                }
            }
            catch { }

            try
            {
                while (true)
                {
                    var match = CurrentPage as T;
                    if (match != null)
                        return match;
                    Page poppedPage = await Navigation.PopAsync(animated);
                    // A null result or an unchanged CurrentPage means the root was reached without
                    // finding T, so null is returned.
                    if (poppedPage == null || poppedPage == CurrentPage)
                        break;
                }
            }
            catch { }

            return default(T);
        }

        /// <summary>
        /// This looks only one level into a NavigationPage, at its CurrentPage.
        /// </summary>
        T CastPageTo<T>(Page page) where T : class
        {
            var match = page as T;
            if (match != null)
                return match;

            var navigationPage = page as NavigationPage;
            if (navigationPage != null)
            {
                var currentMatch = navigationPage.CurrentPage as T;
                if (currentMatch != null)
                    return currentMatch;
            }

            return default(T);
        }


        /// <summary>
        /// Try to go back to the root of the page stack, popping pages as necessary
        /// </summary>
        public async Task GoToRoot(bool animated)
        {
            // pop up to the root
            try
            {
                // Modals are cleared before the regular stack because they cover it.
                while (Navigation.ModalStack.Count > 0)
					await Navigation.PopModalAsync(animated);
            }
            catch { }

            // try popping regular pages
            try
            {
                // PopToRootAsync is called only when more than the root is on the stack.
                if (Navigation.NavigationStack.Count > 1)
					await Navigation.PopToRootAsync(animated);
            }
            catch { }
        }

        /// <summary>
        /// This waits while the front page has the same type as page, comparing types rather than
        /// instances. The wait polls every millisecond. The removal is then posted to the main
        /// thread.
        /// </summary>
        public async Task RemovePageWhenNotInFront(Page page)
        {
            try
            {
                var pageType = page.GetType();
                Type currPageType = CurrentPage.GetType();
                while (pageType == currPageType)
                {

                    await Task.Delay(1); // do not remove - will cause page stack gets popped away after it had been pushed
                    currPageType = CurrentPage.GetType();
                }
                Device.BeginInvokeOnMainThread(() =>
                {
                    Navigation.RemovePage (page);
                });

            }
            catch { }

        }
    }
}
