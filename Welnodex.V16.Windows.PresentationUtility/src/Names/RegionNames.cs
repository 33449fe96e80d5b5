namespace Welnodex.V16.Windows.PresentationUtility.Names
{
    /// <summary>
    /// Names of the regions shared by several modules.
    /// </summary>
    public static class RegionNames
    {
        /// <summary>
        /// Region whose views are shown inside a child window over the shell.
        /// </summary>
        public const string PopupRegion = "PopupRegion";
    }
}
