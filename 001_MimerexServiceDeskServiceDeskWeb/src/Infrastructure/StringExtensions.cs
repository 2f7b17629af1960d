/*
 * String helpers used across the web app: first-letter casing, splitting, case-insensitive search,
 * quote escaping, file name headers for downloads and integer list parsing. Most of them hand null
 * or empty input back unchanged. HttpHeaderFilename picks a filename form by browser and, for
 * Android, passes the name through MakeAndroidSafeFileName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public static class StringExtensions
    {
        public static string FirstUpper(this string orig)
        {
            if (string.IsNullOrEmpty(orig)) return orig;
            // Only the first character changes, using the current culture's ToUpper; "abc" gives
            // "Abc" and the rest keeps its case.
            return orig[0].ToString().ToUpper() + orig.Substring(1);
        }

        public static string GetFirstInSplit(this string orig, char delimiter = ',')
        {
            if (string.IsNullOrEmpty(orig)) return orig;
            var result = orig.Split(delimiter);
            if (result == null || result.Length == 0) return orig;
            // Example: "a,b" gives "a", ",b" gives an empty string, and a string without the
            // delimiter comes back whole.
            return result[0];
        }

        public static bool Contains(this string source,
            string value,
            System.StringComparison comparsionType)
        {
            return source.IndexOf(value, comparsionType) >= 0;
        }

        public static bool ContainsIgnoreCase(this string source, string value)
        {
            return Contains(source, value, StringComparison.OrdinalIgnoreCase);
        }

        public static string HtmlSafe(string source)
        {
            if (source == null) return source;

            // Replaces each single quote with the &quot; entity; no other character is touched.
            return source.Replace("'", "&quot;");
        }

        public static string HttpHeaderFilename(this string source, HttpRequestBase request)
        {
            if (string.IsNullOrEmpty(source)) return source;

            string retval = null;
            // IE 7 and 8 get a plain percent-encoded filename=. Android user agents get a quoted
            // name with characters outside the allowed set turned into underscores. All other
            // browsers get the extended filename*=UTF-8'' form.
            if (request.Browser.Browser == "IE" && (request.Browser.Version == "7.0" || request.Browser.Version == "8.0"))
            {
                retval = "filename=" + Uri.EscapeDataString(source);
            }
            else if (request.UserAgent != null && request.UserAgent.ToLowerInvariant().Contains("android"))
            {
                retval = "filename=\"" + MakeAndroidSafeFileName(source) + "\"";
            }
            else
            {
                retval = "filename*=UTF-8''" + Uri.EscapeDataString(source);
            }

            return retval;
        }

        public static string ReplaceWhitespaces(this string source)
        {
            return Mimerex.Global.StringLib.ReplaceWhitespaces(source);
        }

        /// <summary>
        /// Used as a set: keys and values are the same characters. Example: "rapport é.pdf" becomes
        /// "rapport__.pdf", because both the space and é are replaced.
        /// </summary>
        private static readonly Dictionary<char, char> AndroidAllowedChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ._-+,@£$€!½§~'=()[]{}0123456789".ToDictionary(c => c, c => c);
        private static string MakeAndroidSafeFileName(string fileName)
        {
            var retval = fileName.ToCharArray();
            for (int index = 0; index < retval.Length; index++)
            {
                if (!AndroidAllowedChars.ContainsKey(retval[index]))
                    retval[index] = '_';
            }
            return new string(retval);
        }

        public static List<int> GetIntListFromString(string source, char delim = ',')
        {
            List<int> result = new List<int>();
            if (string.IsNullOrEmpty(source))
                return result;
            try
            {
                // All or nothing. One bad piece, as in "1,x" or the trailing empty piece of
                // "1,2,", makes int.Parse throw, and the empty list is returned.
                result = source.Split(delim).Select(int.Parse).ToList();
            }
            catch { }

            return result;
        }
    }
}
