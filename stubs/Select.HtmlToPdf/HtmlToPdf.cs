// Stand-in for SelectPdf's HtmlToPdf converter (package Select.HtmlToPdf, a commercial HTML renderer, not
// served here). It does not render HTML: it writes the page's text, line by line, in Helvetica on pages of
// the chosen size, orientation and margins, with the footer text sections ({page_number}, {total_pages})
// at the bottom of each page.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace SelectPdf
{
    public static class GlobalProperties
    {
        public static string LicenseKey { get; set; }
    }

    public enum PdfPageSize
    {
        A4,
    }

    public enum PdfPageOrientation
    {
        Portrait,
        Landscape,
    }

    public enum PdfTextHorizontalAlign
    {
        Left,
        Center,
        Right,
    }

    public class HtmlToPdfOptions
    {
        public PdfPageSize PdfPageSize { get; set; } = PdfPageSize.A4;
        public PdfPageOrientation PdfPageOrientation { get; set; } = PdfPageOrientation.Portrait;
        public int MarginLeft { get; set; }
        public int MarginRight { get; set; }
        public int MarginTop { get; set; }
        public int MarginBottom { get; set; }
        /// <summary>Width in pixels of the browser window the HTML would be laid out in; text is wrapped to the page instead.</summary>
        public int WebPageWidth { get; set; } = 1024;
        public bool DisplayFooter { get; set; }
    }

    /// <summary>A line of text placed in the header or footer; {page_number} and {total_pages} are replaced.</summary>
    public class PdfTextSection
    {
        public PdfTextSection(float x, float y, string text, System.Drawing.Font font)
        {
            X = x;
            Y = y;
            Text = text;
            FontSize = font != null ? font.SizeInPoints : 10;
        }

        public float X { get; }
        public float Y { get; }
        public string Text { get; }
        public float FontSize { get; }
        public PdfTextHorizontalAlign HorizontalAlign { get; set; }
    }

    public class PdfFooter
    {
        internal readonly List<PdfTextSection> Sections = new List<PdfTextSection>();

        /// <summary>Height in points of the footer band, taken from the bottom of each page's content area.</summary>
        public float Height { get; set; } = 50;

        public void Add(PdfTextSection section)
        {
            Sections.Add(section);
        }
    }

    public class HtmlToPdf
    {
        private const float FontSize = 10, Leading = 12;

        public HtmlToPdfOptions Options { get; } = new HtmlToPdfOptions();
        public PdfFooter Footer { get; } = new PdfFooter();

        public PdfDocument ConvertHtmlString(string htmlString)
        {
            float width = 595, height = 842; // A4 in points
            if (Options.PdfPageOrientation == PdfPageOrientation.Landscape)
            {
                var w = width;
                width = height;
                height = w;
            }
            float left = Math.Max(0, Options.MarginLeft), right = Math.Max(0, Options.MarginRight);
            float top = Math.Max(0, Options.MarginTop), bottom = Math.Max(0, Options.MarginBottom);
            float footer = Options.DisplayFooter ? Footer.Height : 0;
            int perLine = Math.Max(10, (int)((width - left - right) / (FontSize * 0.5f)));
            int perPage = Math.Max(1, (int)((height - top - bottom - footer) / Leading));

            var lines = Wrap(TextOf(htmlString), perLine);
            var document = new PdfDocument();
            int total = Math.Max(1, (lines.Count + perPage - 1) / perPage);
            for (int n = 0; n < total; n++)
            {
                var page = new PdfDocument.Page { Width = width, Height = height };
                float y = height - top - FontSize;
                foreach (var line in lines.Skip(n * perPage).Take(perPage))
                {
                    if (line.Length > 0)
                        page.Texts.Add(new PdfDocument.Text { X = left, Y = y, Size = FontSize, Value = line });
                    y -= Leading;
                }
                if (Options.DisplayFooter)
                {
                    foreach (var section in Footer.Sections)
                    {
                        string text = section.Text.Replace("{page_number}", (n + 1).ToString(CultureInfo.InvariantCulture))
                            .Replace("{total_pages}", total.ToString(CultureInfo.InvariantCulture));
                        float textWidth = text.Length * section.FontSize * 0.5f;
                        float x = section.HorizontalAlign == PdfTextHorizontalAlign.Center ? left + (width - left - right - textWidth) / 2
                            : section.HorizontalAlign == PdfTextHorizontalAlign.Right ? width - right - textWidth
                            : left + section.X;
                        page.Texts.Add(new PdfDocument.Text { X = x, Y = bottom + footer - section.Y - section.FontSize, Size = section.FontSize, Value = text });
                    }
                }
                document.Pages.Add(page);
            }
            return document;
        }

        /// <summary>The text of an HTML page: scripts, styles and tags dropped, block elements on lines of their own.</summary>
        private static string TextOf(string html)
        {
            string text = Regex.Replace(html ?? string.Empty, @"<(head|script|style)\b.*?</\1\s*>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<!--.*?-->", " ", RegexOptions.Singleline);
            text = Regex.Replace(text, @"\s+", " ");
            text = Regex.Replace(text, @"<(br|/?p|/?div|/?tr|/?li|/?h[1-6]|/?table|/?ul|/?ol|hr)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<(td|th)\b[^>]*>", " ", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<[^>]*>", string.Empty);
            text = WebUtility.HtmlDecode(text);
            return text;
        }

        private static List<string> Wrap(string text, int perLine)
        {
            var lines = new List<string>();
            foreach (var raw in text.Split('\n'))
            {
                string line = Regex.Replace(raw, @"\s+", " ").Trim();
                if (line.Length == 0)
                {
                    if (lines.Count > 0 && lines[lines.Count - 1].Length > 0) lines.Add(string.Empty);
                    continue;
                }
                while (line.Length > perLine)
                {
                    int cut = line.LastIndexOf(' ', perLine);
                    if (cut <= 0) cut = perLine;
                    lines.Add(line.Substring(0, cut).TrimEnd());
                    line = line.Substring(cut).TrimStart();
                }
                lines.Add(line);
            }
            return lines;
        }
    }

    public class PdfDocument
    {
        internal class Text
        {
            public float X, Y, Size;
            public string Value;
        }

        internal class Page
        {
            public float Width, Height;
            public List<Text> Texts = new List<Text>();
        }

        internal readonly List<Page> Pages = new List<Page>();

        /// <summary>Adds the pages of another document after this one's.</summary>
        public void Append(PdfDocument document)
        {
            Pages.AddRange(document.Pages);
        }

        /// <summary>The document as PDF bytes: Helvetica (WinAnsi); letters outside Latin-1 lose their accents.</summary>
        public byte[] Save()
        {
            var latin1 = Encoding.GetEncoding(28591);
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            Action<string> obj = body =>
            {
                offsets.Add(pdf.Length); // one byte per character: all text is Latin-1
                pdf.Append(offsets.Count).Append(" 0 obj\n").Append(body).Append("\nendobj\n");
            };
            var pages = Pages.Count > 0 ? Pages : new List<Page> { new Page { Width = 595, Height = 842 } };
            obj("<< /Type /Catalog /Pages 2 0 R >>");
            obj("<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, i) => (4 + 2 * i) + " 0 R")) + "] /Count " + pages.Count + " >>");
            obj("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            for (int i = 0; i < pages.Count; i++)
            {
                var p = pages[i];
                obj(string.Format(CultureInfo.InvariantCulture,
                    "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.##} {1:0.##}] /Resources << /Font << /F1 3 0 R >> >> /Contents {2} 0 R >>",
                    p.Width, p.Height, 5 + 2 * i));
                var content = new StringBuilder();
                foreach (var t in p.Texts)
                    content.AppendFormat(CultureInfo.InvariantCulture, "BT /F1 {0:0.##} Tf {1:0.##} {2:0.##} Td ({3}) Tj ET\n", t.Size, t.X, t.Y, Escape(t.Value));
                obj("<< /Length " + content.Length + " >>\nstream\n" + content + "endstream");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(offsets.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (var offset in offsets)
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(offsets.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return latin1.GetBytes(pdf.ToString());
        }

        private static string Escape(string text)
        {
            var sb = new StringBuilder();
            foreach (char c in text)
            {
                char ch = c <= 255 ? c : c.ToString().Normalize(NormalizationForm.FormD)[0];
                if (ch > 255) ch = '?';
                if (ch == '\\' || ch == '(' || ch == ')') sb.Append('\\');
                sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>Releases the pages.</summary>
        public void Close()
        {
            Pages.Clear();
        }
    }
}
