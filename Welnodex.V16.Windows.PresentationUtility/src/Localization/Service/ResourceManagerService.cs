using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using Welnodex.V16.Core.Base;

namespace Welnodex.V16.Windows.PresentationUtility.Localization.Service
{
    /// <summary>
    /// Hands out the localized texts of the registered resource managers in the language set by
    /// ChangeLocale. A key that no resource holds comes back as "[key]".
    /// </summary>
    public static class ResourceManagerService
    {
        #region Private Fields

        private static readonly Dictionary<string, ResourceManager> _managers = new Dictionary<string, ResourceManager>();
        private static string _defaultManagerName;
        private static CultureInfo _culture = CultureInfo.CurrentUICulture;

        #endregion

        #region Public Properties

        /// <summary>
        /// Raised after ChangeLocale switched to another language.
        /// </summary>
        public static event EventHandler<LanguageChangedEventArgs> LanguageChanged;

        /// <summary>
        /// The language texts are looked up in.
        /// </summary>
        public static CultureInfo CurrentCulture => _culture;

        /// <summary>
        /// The languages a timer or LAN gateway display can be set to, in the order of their
        /// language codes on the device (Languages.TimerLanguages).
        /// </summary>
        public static List<CultureInfo> SupportedTimerLanguages => Languages.Instance.TimerLanguages;

        #endregion

        #region Public Methods

        /// <summary>
        /// Registers a resource manager under a name. The default manager answers
        /// GetLocalizedString(key) without a resource name.
        /// </summary>
        public static void RegisterManager(string name, ResourceManager manager, bool isDefault)
        {
            _managers[name] = manager;

            if (isDefault || _defaultManagerName == null)
            {
                _defaultManagerName = name;
            }
        }

        /// <summary>
        /// Text of the key in the default resource.
        /// </summary>
        public static string GetLocalizedString(string key)
        {
            return GetLocalizedString(_defaultManagerName, key);
        }

        /// <summary>
        /// Text of the key in the named resource; "[key]" when the resource or the key is missing,
        /// an empty string for an empty key.
        /// </summary>
        public static string GetLocalizedString(string resource, string key)
        {
            if (string.IsNullOrEmpty(key))
                return string.Empty;

            string text = null;
            if (resource != null && _managers.TryGetValue(resource, out ResourceManager manager))
            {
                text = manager.GetString(key, _culture);
            }

            return text ?? $"[{key}]";
        }

        /// <summary>
        /// Switches the language the texts are looked up in and raises LanguageChanged. Number and
        /// date formats are left alone, so files keep being read the same way.
        /// </summary>
        public static void ChangeLocale(CultureInfo culture)
        {
            CultureInfo oldCulture = _culture;
            _culture = culture;

            LanguageChanged?.Invoke(null, new LanguageChangedEventArgs(oldCulture, culture));
        }

        #endregion
    }
}
