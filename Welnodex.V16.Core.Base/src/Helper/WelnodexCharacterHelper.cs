/*
 * Decides which characters the device can show by building, once at type load, a string of allowed
 * characters from code page 1252 ranges plus extra literal characters. Membership is then checked
 * by searching that string, and RemoveInvalidWelnodexChars keeps only the members.
 */
using System;
using System.Linq;
using System.Text;

namespace Welnodex.V16.Core.Base.Helper
{
    public class WelnodexCharacterHelper
    {
        #region member
        private static readonly string _welnodexCharacter = CreateCharacterList();

        private static string CreateCharacterList()
        {
            var sb = new StringBuilder();

            var startChar = 32;
            var endChar = 253;
            var encoding = Encoding.GetEncoding(1252);
            var byteArray = new byte[255];

            for (var i = 0; i < 255; i++)
            {
                byteArray[i] = Convert.ToByte(i);
            }
            
            var strTemp = "ěŚąŁłńź     ćČŽř";
            var strTemp2 = "ę" + encoding.GetString(byteArray, 145, 11) + "č" + encoding.GetString(byteArray, 158, 1);

            // Bytes 32 to 126 (95 printable characters); the 145–155 and 158 pieces come from
            // strTemp2, and bytes 160 to 252 follow.
            sb.Append(encoding.GetString(byteArray, startChar, 127-startChar));
            sb.Append(strTemp);
            sb.Append(strTemp2);
            sb.Append(encoding.GetString(byteArray, 160, endChar-160));
            return sb.ToString();
        }
        #endregion

        public static bool IsWelnodexCharacter(char c)
        {
            // A linear search of the built string for each character.
            return _welnodexCharacter.Contains(c.ToString());
        }

        public static string RemoveInvalidWelnodexChars(string str)
        {
            var sb = new StringBuilder();

            foreach (var c in str)
            {
                if (IsWelnodexCharacter(c))
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
