/*
 * Reads the EULA HTML for the current translation from a platform file named eula_ plus the
 * translation name plus .html. It also exposes translated title and button labels for binding.
 */
using System;
using com.alrilix.port;
using com.alrilix.tokenlib.config;

namespace XTokenPortable
{
    public class EulaPageViewModel : ThemeTranslatedViewModel
    {
        public string EulaHtml;

        public EulaPageViewModel()
        {
            this.EulaHtml = Platform.getPort().readFile("eula_" + Translation.getCurrentTranslationName() + ".html");
        }

        public bool ShowAcceptButtons { get; set; }
        /// <summary>
        /// False when readFile returned null.
        /// </summary>
        public bool EulaComplete => EulaHtml != null;
        public string Title => Translation.t("TITLE_EULA").ToUpper();
        public string IAcceptText => Translation.t("MENU_I_ACCEPT");
        public string IDoNotAcceptText => Translation.t("MENU_I_DO_NOT_ACCEPT");
        public string Button_PrivacyPolicy => Translation.t("PRIVACY_POLICY");
    }
}
