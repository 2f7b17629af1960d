using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Mimerex.API.Utils
{
    public static class StringExtensions
    {
        /// <summary>
        /// "1, 2,,3" gives [1, 2, 3]: blank items are skipped; an item that is no whole number throws.
        /// </summary>
        public static List<int> ToIntList(this string source, char delimiter = ',')
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                return new List<int>();
            }
            return source.Split(delimiter)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .Select(s => int.Parse(s, CultureInfo.InvariantCulture))
                .ToList();
        }

        /// <summary>
        /// Tile colours are stored as Windows colour numbers (0x00BBGGRR); this gives the CSS hex
        /// digits RRGGBB without "#", or null for no colour.
        /// </summary>
        public static string GetTileColorHexaString(this int? color)
        {
            if (color == null)
            {
                return null;
            }
            int value = color.Value;
            int r = value & 0xFF;
            int g = (value >> 8) & 0xFF;
            int b = (value >> 16) & 0xFF;
            return string.Format("{0:X2}{1:X2}{2:X2}", r, g, b);
        }

        public static string GetTileColorHexaString(int color)
        {
            return GetTileColorHexaString((int?)color);
        }

        /// <summary>
        /// A colour number held as text; text that is no number gives null.
        /// </summary>
        public static string GetTileColorHexaString(this string color)
        {
            return int.TryParse(color, out int value) ? GetTileColorHexaString((int?)value) : null;
        }

        private static readonly Regex ScriptElements = new Regex(@"<script\b[^>]*>.*?</script\s*>|<script\b[^>]*/?>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex EventAttributes = new Regex(@"\s+on[a-z]+\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex JavaScriptUrls = new Regex(@"(href|src|action)\s*=\s*([""']?)\s*javascript:[^""'>]*\2", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Removes script elements from HTML; with stripEventHandlers also on... attributes and
        /// javascript: links.
        /// </summary>
        public static string StripJavaScript(this string html, bool stripEventHandlers = false)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }
            string result = ScriptElements.Replace(html, string.Empty);
            if (stripEventHandlers)
            {
                result = EventAttributes.Replace(result, string.Empty);
                result = JavaScriptUrls.Replace(result, "$1=$2#$2");
            }
            return result;
        }

        /// <summary>
        /// Hours as text ("2.5", "-0.25") to "2:30", "-0:15"; text that is no number is returned as is.
        /// </summary>
        public static string ToHoursAndMinutesFormat(this string hours)
        {
            if (!double.TryParse(hours, NumberStyles.Float, CultureInfo.CurrentCulture, out double value)
                && !double.TryParse(hours, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return hours;
            }
            int totalMinutes = (int)Math.Round(Math.Abs(value) * 60);
            return string.Format("{0}{1}:{2:00}", value < 0 && totalMinutes > 0 ? "-" : string.Empty, totalMinutes / 60, totalMinutes % 60);
        }

        /// <summary>
        /// HTML-encodes text; with newLinesToBreaks its line ends become &lt;br /&gt;.
        /// </summary>
        public static string HtmlEncode2(this string text, bool newLinesToBreaks)
        {
            if (text == null)
            {
                return null;
            }
            string encoded = WebUtility.HtmlEncode(text);
            return newLinesToBreaks ? encoded.ReplaceLineEndings("<br />") : encoded;
        }

        /// <summary>
        /// The text without control characters (line breaks, tabs and the like), e.g. for a mail
        /// subject; null stays null.
        /// </summary>
        public static string StripNonPrintableCharacters(this string text)
        {
            return text == null ? null : new string(text.Where(c => !char.IsControl(c)).ToArray());
        }

        public static bool EndsWithAnyIgnoreCase(this string source, IEnumerable<string> endings)
        {
            return source != null && endings != null && endings.Any(e => !string.IsNullOrEmpty(e) && source.EndsWith(e, StringComparison.OrdinalIgnoreCase));
        }

        public static string TrimIfEndsWith(this string source, string ending)
        {
            if (source == null || string.IsNullOrEmpty(ending) || !source.EndsWith(ending, StringComparison.Ordinal))
            {
                return source;
            }
            return source.Substring(0, source.Length - ending.Length);
        }

        /// <summary>
        /// Replaces every line end (\r\n, \r or \n) with replacement.
        /// </summary>
        public static string ReplaceLineEndings(this string source, string replacement)
        {
            if (source == null)
            {
                return null;
            }
            return source.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", replacement);
        }

        /// <summary>
        /// A date written in the current culture, the invariant culture or ISO 8601; null when it
        /// is none of them.
        /// </summary>
        public static DateTime? GetDateFromUnknownString(this string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            if (DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime result)
                || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out result)
                || DateTime.TryParseExact(value, new[] { "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyyMMdd", "yyyy-MM-dd HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                return result;
            }
            return null;
        }
    }
}
