using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace Mimerex.Global
{
    /// <summary>
    /// String helpers for text, HTML and SQL fragments.
    /// </summary>
    public static class StringLib
    {
        private static readonly Regex LineBreak = new Regex(@"\r\n|\r|\n");
        private static readonly Regex Whitespace = new Regex(@"\s+");
        private static readonly Regex SubjectPrefix = new Regex(@"^\s*(re|fw|fwd|aw|wg|odp|pd)\s*(\[\d+\])?\s*:\s*", RegexOptions.IgnoreCase);

        /// <summary>
        /// Comma-separated values, e.g. 3,7,9.
        /// </summary>
        public static string ArrayToString<T>(IEnumerable<T> values)
        {
            return string.Join(",", values);
        }

        /// <summary>
        /// Cuts a text longer than maxLength at the first whitespace within tolerance characters
        /// after maxLength (at maxLength when there is none) and appends "...".
        /// </summary>
        public static string CropTextToFirstWhitespace(string text, int maxLength, int tolerance)
        {
            if (text == null || text.Length <= maxLength)
            {
                return text;
            }
            int cut = maxLength;
            for (int i = maxLength; i < text.Length && i <= maxLength + tolerance; i++)
            {
                if (char.IsWhiteSpace(text[i]))
                {
                    cut = i;
                    break;
                }
            }
            return text.Substring(0, cut) + "...";
        }

        public static bool EndsWithAnyIgnoreCase(string text, IEnumerable<string> endings)
        {
            return text != null && endings.Any(e => text.EndsWith(e, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The type and message of the exception and of each inner exception, then the stack
        /// trace.
        /// </summary>
        public static string ExplodeException(this Exception ex)
        {
            var sb = new StringBuilder();
            for (var e = ex; e != null; e = e.InnerException)
            {
                sb.AppendLine(e.GetType().FullName + ": " + e.Message);
            }
            sb.Append(ex?.StackTrace);
            return sb.ToString();
        }

        public static string GetColorWihtoutHashtag(string color)
        {
            return color?.TrimStart('#');
        }

        /// <summary>
        /// HTML-encodes a text; with newLinesToBr each line break becomes &lt;br /&gt;.
        /// </summary>
        public static string HtmlEncode2(this string text, bool newLinesToBr = false)
        {
            if (text == null)
            {
                return null;
            }
            string encoded = WebUtility.HtmlEncode(text);
            return newLinesToBr ? LineBreak.Replace(encoded, "<br />") : encoded;
        }

        /// <summary>
        /// SQL condition that every word of the query occurs in the column, ignoring case and
        /// diacritics, prefixed by the operator (AND by default; none when empty). The words are
        /// written as N'...' literals with quotes doubled and LIKE wildcards escaped. The collation
        /// goes with the pattern, so a binary column (tArticle.HtmlArticleBinary) is matched as text.
        /// </summary>
        public static string LikeFilterWoDiacritics(string column, string query, string op = "AND")
        {
            var words = Whitespace.Split(query ?? string.Empty).Where(w => w.Length > 0).ToList();
            if (words.Count == 0)
            {
                return string.Empty;
            }
            var conditions = words.Select(w => string.Format(
                "{0} LIKE N'%{1}%' COLLATE Latin1_General_CI_AI ESCAPE '\\'",
                column,
                w.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("[", "\\[").Replace("'", "''")));
            return string.Format(" {0} ({1})", op, string.Join(" AND ", conditions));
        }

        /// <summary>
        /// Wraps each paragraph (text between empty lines, i.e. two &lt;br /&gt; in a row) in
        /// &lt;p&gt;.
        /// </summary>
        public static string LinesForParagraphs(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }
            var paragraphs = Regex.Split(html, @"(?:<br\s*/?>\s*){2,}", RegexOptions.IgnoreCase)
                .Where(p => p.Trim().Length > 0);
            return string.Concat(paragraphs.Select(p => "<p>" + p + "</p>"));
        }

        /// <summary>
        /// All line breaks as CR LF.
        /// </summary>
        public static string NormalizeLineEndings(string text)
        {
            return ReplaceLineEndings(text, "\r\n");
        }

        /// <summary>
        /// Words (runs of letters and digits) with their first letter upper-cased, joined, e.g.
        /// "cislo polozky" gives "CisloPolozky".
        /// </summary>
        public static string PascalCase(string text)
        {
            if (text == null)
            {
                return null;
            }
            return string.Concat(Regex.Split(text, @"[^\p{L}\p{N}]+")
                .Where(w => w.Length > 0)
                .Select(w => char.ToUpperInvariant(w[0]) + w.Substring(1)));
        }

        public static string ReplaceLineEndings(string text, string newLine)
        {
            return text == null ? null : LineBreak.Replace(text, newLine);
        }

        public static string ReplaceNewLinesWithBr(string text)
        {
            return ReplaceLineEndings(text, "<br />");
        }

        /// <summary>
        /// Every run of whitespace (line breaks included) as one space.
        /// </summary>
        public static string ReplaceWhitespaces(string text)
        {
            return text == null ? null : Whitespace.Replace(text, " ");
        }

        /// <summary>
        /// Adds rel="noopener noreferrer" to the links that open a new window.
        /// </summary>
        public static string SecureTargetBlankLinks(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }
            var document = new HtmlDocument();
            document.LoadHtml(html);
            var links = document.DocumentNode.SelectNodes("//a[@target]");
            if (links != null)
            {
                foreach (var link in links.Where(l => string.Equals(l.GetAttributeValue("target", ""), "_blank", StringComparison.OrdinalIgnoreCase)))
                {
                    link.SetAttributeValue("rel", "noopener noreferrer");
                }
            }
            return document.DocumentNode.OuterHtml;
        }

        /// <summary>
        /// Sets the target of every link with an href.
        /// </summary>
        public static void SetLinksTarget(HtmlDocument document, string target)
        {
            var links = document.DocumentNode.SelectNodes("//a[@href]");
            if (links == null)
            {
                return;
            }
            foreach (var link in links)
            {
                link.SetAttributeValue("target", target);
            }
        }

        public static string SetLinksTarget(string html, string target)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }
            var document = new HtmlDocument();
            document.LoadHtml(html);
            SetLinksTarget(document, target);
            return document.DocumentNode.OuterHtml;
        }

        /// <summary>
        /// The text without accents, e.g. "číslo" gives "cislo".
        /// </summary>
        public static string StripDiacritics(string text)
        {
            if (text == null)
            {
                return null;
            }
            var sb = new StringBuilder();
            foreach (char c in text.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(c);
                }
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// The plain text of HTML: tags removed, entities decoded, &lt;br&gt; and block ends as line
        /// breaks.
        /// </summary>
        public static string StripHtml(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }
            var document = new HtmlDocument();
            document.LoadHtml(Regex.Replace(html, @"<br\s*/?>|</p>|</div>|</li>|</tr>", m => m.Value + "\n", RegexOptions.IgnoreCase));
            var scripts = document.DocumentNode.SelectNodes("//script|//style");
            if (scripts != null)
            {
                foreach (var node in scripts)
                {
                    node.Remove();
                }
            }
            return WebUtility.HtmlDecode(document.DocumentNode.InnerText);
        }

        /// <summary>
        /// Removes script elements, on* event attributes and javascript: links.
        /// </summary>
        public static string StripJavaScript(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }
            var document = new HtmlDocument();
            document.LoadHtml(html);
            var scripts = document.DocumentNode.SelectNodes("//script");
            if (scripts != null)
            {
                foreach (var node in scripts)
                {
                    node.Remove();
                }
            }
            foreach (var node in document.DocumentNode.Descendants())
            {
                foreach (var attribute in node.Attributes.ToList())
                {
                    if (attribute.Name.StartsWith("on", StringComparison.OrdinalIgnoreCase)
                        || attribute.Value.TrimStart().StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
                    {
                        attribute.Remove();
                    }
                }
            }
            return document.DocumentNode.OuterHtml;
        }

        /// <summary>
        /// Removes reply and forward prefixes (RE:, FW:, FWD: ...) from the start of a subject.
        /// </summary>
        public static string TrimSubjectAbbreviations(string subject)
        {
            if (subject == null)
            {
                return null;
            }
            string trimmed = subject;
            string previous;
            do
            {
                previous = trimmed;
                trimmed = SubjectPrefix.Replace(trimmed, string.Empty);
            }
            while (trimmed != previous);
            return trimmed.Trim();
        }
    }
}
