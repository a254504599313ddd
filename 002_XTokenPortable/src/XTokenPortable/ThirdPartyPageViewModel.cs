/*
 * Supplies the third-party page title, translated from TITLE_THIRD_PARTY and upper-cased on every
 * read.
 */
using com.alrilix.tokenlib.config;

namespace XTokenPortable
{
    public class ThirdPartyPageViewModel : ThemeTranslatedViewModel
    {
        public ThirdPartyPageViewModel()
        {
        }

        public string Title
        {
            get => Translation.t("TITLE_THIRD_PARTY").ToUpper();
        }
    }
}
