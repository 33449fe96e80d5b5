using System;
using System.Globalization;

namespace Welnodex.V16.Windows.PresentationUtility.Localization
{
    /// <summary>
    /// Raised by ResourceManagerService after the language of the application changed.
    /// </summary>
    public class LanguageChangedEventArgs : EventArgs
    {
        #region Public Properties

        public CultureInfo OldCulture { get; }

        public CultureInfo NewCulture { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// Both cultures are stored as given, so a handler can compare the previous language with
        /// the new one.
        /// </summary>
        public LanguageChangedEventArgs(CultureInfo oldCulture, CultureInfo newCulture)
        {
            OldCulture = oldCulture;
            NewCulture = newCulture;
        }

        #endregion
    }
}
