using Microsoft.Win32;

namespace Welnodex.V16.Windows.PresentationUtility.Email
{
    /// <summary>
    /// Looks at the e-mail set-up of the computer.
    /// </summary>
    public static class EMail
    {
        /// <summary>
        /// True when a program is registered to open "mailto:" links.
        /// </summary>
        public static bool DefaultEmailClientExists
        {
            get
            {
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"mailto\shell\open\command"))
                {
                    return !string.IsNullOrWhiteSpace(key?.GetValue(string.Empty) as string);
                }
            }
        }
    }
}
