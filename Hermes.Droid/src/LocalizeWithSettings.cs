/*
 * Chooses the app culture from the language in settings, falling back to the system language. The
 * CultureInfo is rebuilt only when that language string changes; otherwise the cached one is
 * returned.
 */
using ValtaNor.Xamarin.Droid;
using Hermes.Forms;

namespace Hermes.Droid
{
    public class LocalizeWithSettings : BaseLocalize
    {
        private string PreferredLanguage;
        private System.Globalization.CultureInfo PreferredCultureInfo;
        
        public override System.Globalization.CultureInfo GetCurrentCultureInfo()
        {
            var language = Settings.Language;
            if (string.IsNullOrEmpty(language))
            {
                language = LocaleUtils.GetSystemLanguage();
            }

            // For example, two calls that both fall back to the system language "de" build the
            // culture only once.
            if (PreferredLanguage != language)
            {
                PreferredLanguage = language;
                PreferredCultureInfo = LocaleUtils.GetCultureInfo(language, HConstants.DefaultLanguage, HConstants.LanguageOptions.Keys);
            }

            return PreferredCultureInfo;
        }
    }
}
