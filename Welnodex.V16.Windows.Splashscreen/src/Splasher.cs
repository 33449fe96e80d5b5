using System.Windows;

namespace Welnodex.V16.Windows.Splashscreen
{
    /// <summary>
    /// Shows the splash window while the program starts and closes it once loading is complete.
    /// </summary>
    public static class Splasher
    {
        /// <summary>
        /// The splash window to show.
        /// </summary>
        public static Window Splash { get; set; }

        public static void ShowSplash()
        {
            Splash?.Show();
        }

        public static void CloseSplash()
        {
            if (Splash != null)
            {
                Splash.Close();
                Splash = null;
            }
        }
    }
}
