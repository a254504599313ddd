/*
 * Holds the culture name used as the application's default language.
 */
namespace TokenLib.Constans
{
    public static class LanguageConstants
    {
        public const string DefaultLanguage = "en-GB";
    }
}
