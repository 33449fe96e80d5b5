/*
 * Splits the fixed version string at its dots and exposes each of the four parts, plus three-part
 * and four-part joined forms.
 */
using System;

namespace Welnodex.V16.Core.Interfaces.Utils.AppVersion
{
    public static class ApplicationVersion
    {
        public static string Major
        {
            get { return _versionString.Split(new char[] { '.' })[0]; }
        }

        public static string Minor
        {
            get { return _versionString.Split(new char[] { '.' })[1]; }
        }

        public static string Patch
        {
            get { return _versionString.Split(new char[] { '.' })[2]; }
        }

        public static string Revision
        {
            get { return _versionString.Split(new char[] { '.' })[3]; }
        }
        public static string ShortVersion
        {
            get
            {
                var parts = _versionString.Split(new char[] { '.' });
                // From "2.3.6.2638" this gives "2.3.6", leaving out the revision.
                return parts[0] + "." + parts[1] + "." + parts[2];
            }
        }

        public static string LongVersion
        {
            get
            {
                var parts = _versionString.Split(new char[] { '.' });
                return parts[0] + "." + parts[1] + "." + parts[2]+ "." + parts[3];
            }
        }

        /// <summary>
        /// Each getter splits this string again on every call and reads parts 0 to 3, so it must
        /// keep four dot-separated parts or an IndexOutOfRangeException is thrown.
        /// </summary>
        private static String _versionString = "2.3.6.2638";
    }
}
