/*
 * Gates startup on EULA acceptance. If the stored state says no EULA is due, the continuation runs
 * at once. Otherwise the main page is replaced by a navigation page showing the EULA with accept
 * and reject buttons. Accepting records acceptance, refreshes push settings and runs the
 * continuation, while rejecting closes the app.
 */
using System;
using Xamarin.Forms;
using TokenLib;
using TokenLib.Standard;
using com.alrilix.tokencontroller;

namespace XTokenPortable
{
    public class Eula
    {
        public static void HandleEula(Action onAccept)
        {
            IPlatformTools platformTools = PlatformTools.Get();
            EulaCommon eula = new EulaCommon(platformTools.GetRootPath());
            if (!eula.ShouldShowEula())
            {
                onAccept.Invoke();
                return;
            }
            // Push configuration is refreshed here and again after acceptance, each time only if
            // the token controller reports it is activated.
            UpdatePush();
            
            var page = new NavigationPage(
                new EulaPage(new EulaPageViewModel { ShowAcceptButtons = true },
                    () =>
                {
                    var currentEula = new EulaCommon(platformTools.GetRootPath());
                    currentEula.SetEulaAccepted();
                    UpdatePush();
                    onAccept.Invoke();
                },
                    () => { PlatformTools.Get().CloseApp(); })) {BarTextColor = Color.White};
            page.BindingContext = new ThemeTranslatedViewModel();
            Application.Current.MainPage = page;
        }

        private static void UpdatePush()
        {
            if (TokenController.getInstance().isActivated())
            {
                PlatformTools.Get().GetPushConfig().Update();
            }
        }
    }
}
