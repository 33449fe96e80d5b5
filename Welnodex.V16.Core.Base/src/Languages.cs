using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Welnodex.V16.Core.Base
{
    /// <summary>
    /// The languages a timer can show; the list follows the language bytes the timer protocol
    /// knows (PackageCreator.CultureInfoNameToByte).
    /// </summary>
    public class Languages
    {
        #region Singleton
        public static Languages Instance { get; } = new Languages();

        private Languages()
        {
            TimerLanguages = new List<CultureInfo>
            {
                new CultureInfo("en-US"), new CultureInfo("de-DE"), new CultureInfo("fr-FR"),
                new CultureInfo("es-ES"), new CultureInfo("pt-PT"), new CultureInfo("it-IT"),
                new CultureInfo("nl-NL"), new CultureInfo("cs-CZ"), new CultureInfo("sv-SE"),
                new CultureInfo("nb-NO"), new CultureInfo("fi-FI"), new CultureInfo("da-DK"),
                new CultureInfo("pl-PL"), new CultureInfo("hu-HU")
            };
            DefaultLanguage = TimerLanguages[0];
        }
        #endregion

        public List<CultureInfo> TimerLanguages { get; }

        /// <summary>
        /// en-US, the language byte 0 of the timer protocol.
        /// </summary>
        public CultureInfo DefaultLanguage { get; }

        /// <summary>
        /// Returns the timer language with the same name as the app language, or the default
        /// language when the timer does not know it.
        /// </summary>
        public CultureInfo GetAppLanguageOrDefault(CultureInfo appLanguage)
        {
            return TimerLanguages.FirstOrDefault(x => x.Name == appLanguage?.Name) ?? DefaultLanguage;
        }
    }
}
