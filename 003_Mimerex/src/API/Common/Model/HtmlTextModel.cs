using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace Mimerex.API.Common.Model
{
    /// <summary>
    /// An HTML text with the files it brings along (attached, or shown in it as images that it
    /// refers to by "[$cid:UniqueName$]" until they are stored).
    /// </summary>
    public class HtmlTextModel : IHtmlTextModel
    {
        private static readonly HashSet<string> BlockElements = new HashSet<string>
        {
            "p", "div", "li", "tr", "table", "h1", "h2", "h3", "h4", "h5", "h6", "blockquote", "pre", "ul", "ol"
        };

        public HtmlTextModel(string htmlText)
            : this(htmlText, null)
        {
        }

        public HtmlTextModel(string htmlText, IEnumerable<IAttachment> attachments)
        {
            HtmlText = htmlText;
            // The attachments are copied once, so that the document ids set on them while they are
            // stored stay with this model.
            Attachments = (attachments ?? Enumerable.Empty<IAttachment>())
                .Select(a => a as AttachmentModel ?? new AttachmentModel(a))
                .ToList();
        }

        public string HtmlText { get; }

        public string Html => HtmlText;

        public List<AttachmentModel> Attachments { get; }

        /// <summary>
        /// The text without markup: line breaks and ends of paragraphs, rows and list items become
        /// new lines, entities are decoded, scripts and styles are left out.
        /// </summary>
        public string Plaintext
        {
            get
            {
                if (string.IsNullOrEmpty(HtmlText))
                {
                    return HtmlText;
                }
                var doc = new HtmlDocument();
                doc.LoadHtml(HtmlText);
                var text = new StringBuilder();
                AppendText(doc.DocumentNode, text);
                string result = Regex.Replace(text.ToString(), @"[ \t]*\n[ \t]*", "\n");
                result = Regex.Replace(result, @"\n{3,}", "\n\n");
                return result.Trim().Replace("\n", "\r\n");
            }
        }

        private static void AppendText(HtmlNode node, StringBuilder text)
        {
            switch (node.NodeType)
            {
                case HtmlNodeType.Text:
                    text.Append(Regex.Replace(WebUtility.HtmlDecode(((HtmlTextNode)node).Text), @"[ \t\r\n]+", " "));
                    return;
                case HtmlNodeType.Comment:
                    return;
            }
            string name = node.Name.ToLowerInvariant();
            if (name == "script" || name == "style" || name == "head")
            {
                return;
            }
            if (name == "br")
            {
                text.Append('\n');
                return;
            }
            foreach (var child in node.ChildNodes)
            {
                AppendText(child, text);
            }
            if (BlockElements.Contains(name))
            {
                text.Append('\n');
            }
        }
    }
}
