/*
 * Masks connection-string passwords, matching password or pwd in any case: "Password = abc;X=1"
 * becomes "Password = *****;X=1".
 */
using System.Text.RegularExpressions;

namespace Gartetix.GartetixX.Tools
{
    public static class StringTools
    {
        public static string MaskConnectionStringPassword(string aConnectionString)
        {
            return Regex.Replace(aConnectionString, @"((?:password|pwd)\s*=\s*)[^;]*", "$1*****", RegexOptions.IgnoreCase);
        }
    }
}
