/*
 * Reports whether a file name is non-null and contains none of the characters from
 * Path.GetInvalidFileNameChars, by matching them as an escaped regex character class.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace MicroscopeCommon.Utilities
{
    public static class Validation
    {
        public static bool IsValidFileName(string fileName)
        {
            if (fileName == null) return false;

            char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
            Regex badChars = new Regex("[" + Regex.Escape(new string(invalidFileNameChars)) + "]");

            return !badChars.IsMatch(fileName);
        }
    }
}
