/*
 * Holds process-wide paths set at startup and reads single values from INI files by scanning
 * lines. Sections and keys are compared ignoring case, and the first matching key in the matching
 * section wins. A missing file, section or key returns the caller's default.
 */
using System;
using System.IO;

namespace Gartetix.GartetixX.Tools
{
    public static class IniTools
    {
        #region Properties

        /// <summary>Argument -l: Ordner der Lizenzdatei.</summary>
        public static string LicencePath { get; set; }
        public static string IniFilePath { get; set; }

        #endregion

        /// <summary>Liest einen Wert aus einer Windows INI Datei; aDefault, wenn Datei, Abschnitt oder Schluessel fehlen.</summary>
        public static string INIRead(string aSection, string aKey, string aDefault, string aIniFilePath)
        {
            if (!File.Exists(aIniFilePath))
            {
                return aDefault;
            }

            // Lines before the first header belong to the empty section, so an aSection of ""
            // matches keys at the top of the file.
            var lSection = string.Empty;
            foreach (var lRawLine in File.ReadAllLines(aIniFilePath))
            {
                var lLine = lRawLine.Trim();
                // A separator at position 0 fails the > 0 test below, so lines starting with '='
                // are skipped. A header such as [A=B] stays a header because it is tested first.
                var lSeparator = lLine.IndexOf('=');
                if (lLine.StartsWith("[") && lLine.EndsWith("]"))
                {
                    // Each header replaces the current section, so a repeated section is searched
                    // again.
                    lSection = lLine.Substring(1, lLine.Length - 2).Trim();
                }
                else if (lSeparator > 0 && string.Equals(lSection, aSection, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(lLine.Substring(0, lSeparator).Trim(), aKey, StringComparison.OrdinalIgnoreCase))
                {
                    // For the line " Address = one=two " the key is Address and the value is
                    // everything after the first '=', trimmed: one=two.
                    return lLine.Substring(lSeparator + 1).Trim();
                }
            }
            return aDefault;
        }
    }
}
