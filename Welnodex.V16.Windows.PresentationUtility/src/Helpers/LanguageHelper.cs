using System.Globalization;
using System.Linq;
using Welnodex.V16.Windows.PresentationUtility.Localization.Service;

namespace Welnodex.V16.Windows.PresentationUtility.Helpers
{
    /// <summary>
    /// Picks the program language from the operating system.
    /// </summary>
    public static class LanguageHelper
    {
        /// <summary>
        /// The supported language that matches the language of the operating system's user
        /// interface, English when none does.
        /// </summary>
        public static CultureInfo GetCultureInfoFromOS()
        {
            CultureInfo osCulture = CultureInfo.InstalledUICulture;
            var languages = ResourceManagerService.SupportedTimerLanguages;

            return languages.FirstOrDefault(x => x.Name == osCulture.Name)
                ?? languages.FirstOrDefault(x => x.TwoLetterISOLanguageName == osCulture.TwoLetterISOLanguageName)
                ?? languages[0];
        }
    }
}
