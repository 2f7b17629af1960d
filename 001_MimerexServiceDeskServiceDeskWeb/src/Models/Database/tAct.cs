using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using Dapper;
using Dapper.Contrib.Extensions;
using HtmlAgilityPack;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// An act: one entry of a ticket's log (message, note, call, system event). Its HTML keeps
    /// in-text images as [$cid:documentId$] tokens; the helpers below turn the HTML that the editor
    /// posts (images in the upload store at Document/Temporary/{fileId}?uniqueId=...) into
    /// that stored form and back.
    /// </summary>
    [Table("dbo.tAct")]
    public class tAct
    {
        /// <summary>The owner a document saved from an editor's HTML is linked to.</summary>
        public enum HtmlObjectType
        {
            Act,
            Signature,
            KB,
            News,
            Template,
            PrintTemplate,
            SolverInstruction,
            MainPageBackground,
            CompanyLogo
        }

        /// <summary>How the quoted original message of a reply is rendered.</summary>
        public enum RenderOrigMsgStyle
        {
            Full,
            Compact
        }

        private tHdTicket _ticket;
        private tPerson _fromPerson;

        [Key]
        public virtual int iActId { get; set; }
        public virtual int liActHdTicketId { get; set; }
        public virtual string sAct { get; set; }
        public virtual string mActNotice { get; set; }
        public virtual string ActHtml { get; set; }
        public virtual DateTime dAct { get; set; }
        public virtual DateTime? dActRemoved { get; set; }
        public virtual int? liActKindId { get; set; }
        public virtual int? liActFromPersonId { get; set; }
        public virtual int? liActToPersonId { get; set; }
        public virtual string sActFrom { get; set; }
        public virtual string sActFromEmail { get; set; }
        public virtual string sActFromPhone { get; set; }
        public virtual string sActFromMobile { get; set; }
        public virtual string sActFromOffice { get; set; }
        public virtual string sActFromDepartment { get; set; }
        public virtual string sActFromCompany { get; set; }
        public virtual string sActFromWorkPosition { get; set; }
        public virtual string mActFromContact { get; set; }
        public virtual string sActToEmail { get; set; }
        public virtual string sActTo { get; set; }
        public virtual string sActCc { get; set; }
        public virtual string sActMessageId { get; set; }
        public virtual double? nActWorkHours { get; set; }
        public virtual double? nActTravelHours { get; set; }
        public virtual double? nActTravelKm { get; set; }
        public virtual bool bNoCharge { get; set; }
        public virtual bool? UserRead { get; set; }
        public virtual bool bWaitingForUser { get; set; }
        public virtual byte? ActMarkId { get; set; }
        public virtual int? ActOperationId { get; set; }
        public virtual int? CreatedByPersonId { get; set; }
        public virtual int? liActHdTicketApprovalItemId { get; set; }

        /// <summary>The act's kind as the enum (liActKindId).</summary>
        [Computed]
        public tActKind.ActKind Type
        {
            get { return (tActKind.ActKind)(liActKindId ?? 0); }
            set { liActKindId = (int)value; }
        }

        /// <summary>The act waits for the requester's answer (bWaitingForUser).</summary>
        [Computed]
        public bool WaitForUser
        {
            get { return bWaitingForUser; }
            set { bWaitingForUser = value; }
        }

        /// <summary>The act may be removed: it exists and didn't open its ticket.</summary>
        [Computed]
        public bool IsRemovable
        {
            get { return dActRemoved == null && !IsStartingAct(); }
        }

        /// <summary>The ticket of the act; setting it sets liActHdTicketId.</summary>
        [Computed]
        public tHdTicket Ticket
        {
            get
            {
                if (_ticket == null && liActHdTicketId > 0)
                    _ticket = tHdTicket.Get(liActHdTicketId);
                return _ticket;
            }
            set
            {
                _ticket = value;
                liActHdTicketId = value?.iHdTicketId ?? 0;
            }
        }

        /// <summary>The author; setting it sets liActFromPersonId.</summary>
        [Computed]
        public tPerson ActFromPerson
        {
            get
            {
                if (_fromPerson == null && liActFromPersonId != null)
                    using (ScopeInfo scope = ConnectionScope.Get())
                        _fromPerson = scope.Connection.Get<tPerson>(liActFromPersonId.Value, scope.Transaction);
                return _fromPerson;
            }
            set
            {
                _fromPerson = value;
                liActFromPersonId = value?.iPersonId;
            }
        }

        /// <summary>Upload store of the attachments being added to the act.</summary>
        [Computed]
        public Guid TempStoreUniqueId { get; set; }

        /// <summary>Upload store of the images pasted into the act's text.</summary>
        [Computed]
        public Guid TempStoreUniqueIdInTextImages { get; set; }

        /// <summary>The act's subject becomes the ticket's subject.</summary>
        public void SetTicketSubject()
        {
            sAct = Ticket?.sHdTicket ?? sAct;
        }

        public bool IsEmail()
        {
            return liActKindId == (int)tActKind.ActKind.Email;
        }

        /// <summary>The act that opened its ticket.</summary>
        public bool IsStartingAct()
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM tHdTicket WHERE iHdTicketId = @ticketId AND liHdTicketStartingActId = @actId",
                    new { ticketId = liActHdTicketId, actId = iActId }, scope.Transaction) > 0;
            }
        }

        public bool IsAuthor(int personId)
        {
            return liActFromPersonId == personId || CreatedByPersonId == personId;
        }

        /// <summary>
        /// Acts written by hand (notes, calls, meetings, ...) stay editable while they exist;
        /// messages that went out or came in, and the entries the system writes, do not.
        /// </summary>
        public bool IsEditable()
        {
            if (dActRemoved != null)
                return false;
            switch ((tActKind.ActKind)(liActKindId ?? 0))
            {
                case tActKind.ActKind.Email:
                case tActKind.ActKind.SystemEvent:
                case tActKind.ActKind.Notification:
                case tActKind.ActKind.CreateChat:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>Writes the act's row as it is now.</summary>
        public void UpdateSimple()
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.Connection.Update(this, scope.Transaction);
            }
        }

        /// <summary>
        /// Writes the act's row and recounts its ticket's work, travel time and distance from the
        /// ticket's acts that are not removed, so an edited cost shows in the ticket's totals.
        /// </summary>
        public void Update()
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.Connection.Update(this, scope.Transaction);
                scope.Connection.Execute(@"
UPDATE tHdTicket SET
    WorkHours = (SELECT SUM(nActWorkHours) FROM tAct WHERE liActHdTicketId = @ticketId AND dActRemoved IS NULL),
    TravelHours = (SELECT SUM(nActTravelHours) FROM tAct WHERE liActHdTicketId = @ticketId AND dActRemoved IS NULL),
    TravelKm = (SELECT SUM(nActTravelKm) FROM tAct WHERE liActHdTicketId = @ticketId AND dActRemoved IS NULL)
WHERE iHdTicketId = @ticketId", new { ticketId = liActHdTicketId }, scope.Transaction);
            }
        }

        /// <summary>
        /// Toggles the mark of the act: the given mark is set, or taken off when the act already
        /// has it; saves and returns the act.
        /// </summary>
        public tAct ChangeActMark(tAct act, ActMark.ActMarkId actMarkId)
        {
            act = act ?? this;
            act.ActMarkId = act.ActMarkId == (byte)actMarkId ? null : (byte?)actMarkId;
            act.UpdateSimple();
            return act;
        }

        public IEnumerable<tDocument> Attachments(bool withContent, bool withEmbeded)
        {
            return tDocument.GetByAct(iActId, withContent, withEmbeded);
        }

        #region statics

        public static tAct Get(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Get<tAct>(id, scope.Transaction);
            }
        }

        /// <summary>
        /// The person may read the act (ActDetailModel.CanReadAct: author, recipient, solver,
        /// reader of the ticket, ...). A removed act is readable only with includeRemoved.
        /// </summary>
        public static bool HaveAccess(int actId, int personId, bool includeRemoved = false)
        {
            var act = Get(actId);
            if (act == null || (act.dActRemoved != null && !includeRemoved))
                return false;
            return ActDetailModel.CanReadAct(actId, null, personId);
        }

        /// <summary>
        /// Reads the file id and upload id of an image URL of the upload store
        /// (Document/Temporary/{id}?uniqueId={upload}, or both as query parameters).
        /// </summary>
        private static bool TryParseTemporaryUrl(string src, out Guid file, out Guid upload)
        {
            file = upload = Guid.Empty;
            var url = Regex.Match(WebUtility.HtmlDecode(src ?? string.Empty), @"Document/Temporary(?<rest>[^""'\s>]*)", RegexOptions.IgnoreCase);
            if (!url.Success)
                return false;
            string rest = url.Groups["rest"].Value;
            var fileMatch = Regex.Match(rest, @"(?:^/|[?&]id=)([0-9a-fA-F-]{36})", RegexOptions.IgnoreCase);
            var uploadMatch = Regex.Match(rest, @"[?&]unique(?:Upload)?Id=([0-9a-fA-F-]{36})", RegexOptions.IgnoreCase);
            return fileMatch.Success && uploadMatch.Success
                && Guid.TryParse(fileMatch.Groups[1].Value, out file) && Guid.TryParse(uploadMatch.Groups[1].Value, out upload);
        }

        private static readonly Regex StoredImageUrl = new Regex(@"^[^""'\s>]*Document/Get/(?<id>[0-9]+)[^""'\s>]*$", RegexOptions.IgnoreCase);

        private static HtmlDocument Load(string html)
        {
            var document = new HtmlDocument();
            document.OptionFixNestedTags = false;
            document.LoadHtml(html ?? string.Empty);
            return document;
        }

        /// <summary>
        /// Prepares the editor's HTML of a message for the API: images already stored
        /// (Document/Get/{id}) become [$cid:id$] tokens, images of the upload store
        /// uniqueUploadId become cid:{fileId} references to the attachments that
        /// HtmlHelperExtensions.PrepareHtmlMessageForAPI sends along (marked as embedded
        /// images), and the whole is wrapped as a message body (AddHtmlTags).
        /// </summary>
        public static string ProcessHtmlAndImages(string message, UrlHelper url, Guid uniqueUploadId)
        {
            if (string.IsNullOrEmpty(message))
                return message ?? string.Empty;

            var document = Load(message);
            var images = document.DocumentNode.Descendants("img").ToList();
            var store = uniqueUploadId == Guid.Empty ? null : DocumentsStore.DocumentsStore.GetStore();
            foreach (var img in images)
            {
                string src = img.GetAttributeValue("src", null);
                if (string.IsNullOrEmpty(src))
                    continue;
                var stored = StoredImageUrl.Match(src);
                if (stored.Success)
                {
                    img.SetAttributeValue("src", "[$cid:" + stored.Groups["id"].Value + "$]");
                    continue;
                }
                if (store != null && TryParseTemporaryUrl(src, out Guid file, out Guid upload) && upload == uniqueUploadId)
                {
                    var streamed = store.Get(uniqueUploadId, file);
                    if (streamed == null)
                        continue;
                    streamed.EmbededImage = true;
                    img.SetAttributeValue("src", "cid:" + file);
                }
            }
            return AddHtmlTags(document.DocumentNode.OuterHtml);
        }

        /// <summary>
        /// Wraps a message body in a div with the service desk's HTML style (after taking out
        /// script). An HTML that already carries that wrapper is kept as it is unless force.
        /// </summary>
        public static string AddHtmlTags(string htmlMessage, string style = null, bool force = false)
        {
            htmlMessage = Mimerex.API.Utils.StringExtensions.StripJavaScript(htmlMessage ?? string.Empty, true);
            style = style ?? Mimerex.API.Common.DbProperty.ServiceDesk_HtmlStyle;
            string start = "<div style=\"" + style + "\">";
            if (!force && htmlMessage.StartsWith(start, StringComparison.Ordinal))
                return htmlMessage;
            return start + htmlMessage + "</div>";
        }

        /// <summary>
        /// Saves the images of the upload store that the HTML shows as documents of the given
        /// owner (StreamedDocument.SaveAttachments) and puts [$cid:documentId$] tokens in their
        /// place; returns the HTML. Images that are no longer in the HTML stay in the store unless
        /// removeUnused. owner and existing are for callers that track the saved documents:
        /// existing, when given, receives each saved document.
        /// </summary>
        public static string SaveImagesFromStore(string html, Guid uniqueUploadId, string columnName, int id, HtmlObjectType type, object owner, ICollection<tDocument> existing = null, bool removeUnused = false)
        {
            if (string.IsNullOrEmpty(html) || uniqueUploadId == Guid.Empty)
                return html;

            var store = DocumentsStore.DocumentsStore.GetStore();
            var files = store.GetFiles(uniqueUploadId);
            var used = new HashSet<Guid>();
            var document = Load(html);
            foreach (var img in document.DocumentNode.Descendants("img").ToList())
            {
                string src = img.GetAttributeValue("src", null);
                if (string.IsNullOrEmpty(src))
                    continue;
                if (!TryParseTemporaryUrl(src, out Guid file, out Guid upload) || upload != uniqueUploadId
                    || !files.TryGetValue(file, out StreamedDocument streamed))
                    continue;

                streamed.EmbededImage = true;
                int documentId = streamed.SaveAttachments(type, id);
                existing?.Add(streamed);
                used.Add(file);
                img.SetAttributeValue("src", "[$cid:" + documentId + "$]");
            }

            foreach (var file in used)
                store.Remove(uniqueUploadId, file);
            if (removeUnused)
                foreach (var file in files.Keys.Where(f => !used.Contains(f) && files[f].EmbededImage))
                    store.Remove(uniqueUploadId, file);
            return document.DocumentNode.OuterHtml;
        }

        private static readonly HashSet<string> BlockTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "p", "div", "li", "tr", "h1", "h2", "h3", "h4", "h5", "h6", "blockquote", "pre", "table", "ul", "ol", "hr"
        };

        /// <summary>
        /// The plain text of an HTML message: block elements and line breaks become new lines,
        /// images become [name] (the image's alt text, or the name of the file in the upload store
        /// or of the stored document), script and style are left out.
        /// </summary>
        public static string GetPlaintextWithImages(string html, Guid uniqueUploadId, object owner = null)
        {
            if (string.IsNullOrEmpty(html))
                return html;
            var files = uniqueUploadId == Guid.Empty ? new Dictionary<Guid, StreamedDocument>() : DocumentsStore.DocumentsStore.GetStore().GetFiles(uniqueUploadId);
            var text = new StringBuilder();
            AppendText(Load(html).DocumentNode, text, files);
            return Regex.Replace(text.ToString(), @"(\r\n){3,}", "\r\n\r\n").Trim();
        }

        private static void AppendText(HtmlNode node, StringBuilder text, IDictionary<Guid, StreamedDocument> files)
        {
            switch (node.NodeType)
            {
                case HtmlNodeType.Comment:
                    return;
                case HtmlNodeType.Text:
                    text.Append(Regex.Replace(WebUtility.HtmlDecode(node.InnerText), @"\s+", " "));
                    return;
            }
            string name = node.Name.ToLowerInvariant();
            if (name == "script" || name == "style" || name == "head" || name == "title")
                return;
            if (name == "br")
            {
                text.Append("\r\n");
                return;
            }
            if (name == "img")
            {
                text.Append("[" + ImageName(node, files) + "]");
                return;
            }
            bool block = BlockTags.Contains(name);
            if (block && text.Length > 0 && !EndsWithNewLine(text))
                text.Append("\r\n");
            foreach (var child in node.ChildNodes)
                AppendText(child, text, files);
            if (block && !EndsWithNewLine(text))
                text.Append("\r\n");
        }

        private static bool EndsWithNewLine(StringBuilder text)
        {
            return text.Length > 0 && text[text.Length - 1] == '\n';
        }

        private static string ImageName(HtmlNode img, IDictionary<Guid, StreamedDocument> files)
        {
            string alt = img.GetAttributeValue("alt", null);
            if (!string.IsNullOrWhiteSpace(alt))
                return alt;
            string src = WebUtility.HtmlDecode(img.GetAttributeValue("src", string.Empty));
            if (TryParseTemporaryUrl(src, out Guid file, out Guid upload) && files.TryGetValue(file, out StreamedDocument streamed))
                return streamed.sDocument;
            var cid = Regex.Match(src, @"\[\$cid:([0-9]+)\$\]|Document/Get/([0-9]+)");
            if (cid.Success)
                return tDocument.Get(int.Parse(cid.Groups[1].Success ? cid.Groups[1].Value : cid.Groups[2].Value))?.sDocument ?? "image";
            return "image";
        }

        /// <summary>
        /// Cuts the HTML down to its first maxLength characters of text and at most maxBlocks
        /// blocks (elements named in blockTags), closing the elements that stay open; "..." marks
        /// the cut. Throws when the HTML can't be parsed.
        /// </summary>
        public static string TruncateInnerText(string html, int maxLength, int maxBlocks, List<string> blockTags)
        {
            var document = Load(html);
            if (document.ParseErrors != null && document.ParseErrors.Any(e => e.Code != HtmlParseErrorCode.TagNotClosed && e.Code != HtmlParseErrorCode.TagNotOpened))
                throw new FormatException(document.ParseErrors.First().Reason);

            var tags = new HashSet<string>(blockTags ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            int length = 0, blocks = 0;
            bool cut = false;
            Truncate(document.DocumentNode, maxLength, maxBlocks, tags, ref length, ref blocks, ref cut);
            return document.DocumentNode.OuterHtml;
        }

        private static void Truncate(HtmlNode node, int maxLength, int maxBlocks, HashSet<string> blockTags, ref int length, ref int blocks, ref bool cut)
        {
            foreach (var child in node.ChildNodes.ToList())
            {
                if (cut)
                {
                    child.Remove();
                    continue;
                }
                if (child.NodeType == HtmlNodeType.Text)
                {
                    string text = child.InnerText;
                    if (length + text.Length > maxLength)
                    {
                        child.InnerHtml = text.Substring(0, Math.Max(0, maxLength - length)) + "...";
                        cut = true;
                    }
                    length += text.Length;
                    continue;
                }
                if (child.NodeType == HtmlNodeType.Element && blockTags.Contains(child.Name) && ++blocks > maxBlocks)
                {
                    child.Remove();
                    cut = true;
                    continue;
                }
                Truncate(child, maxLength, maxBlocks, blockTags, ref length, ref blocks, ref cut);
            }
        }

        /// <summary>
        /// Returns the documents that the HTML doesn't show as in-text images ([$cid:id$]) and
        /// gives, in htmlNew, htmlToRender with those tokens turned into Document/Get links.
        /// </summary>
        public static IEnumerable<tDocument> GetAttachmentsNotImagesWithCID(string html, string htmlToRender, List<tDocument> documents, out string htmlNew)
        {
            var shown = new HashSet<int>(Infrastructure.AttachmentHelper.GetIntextImgCIDsFromHtml(html ?? string.Empty));
            htmlNew = Regex.Replace(htmlToRender ?? string.Empty, @"\[\$cid:([0-9]+)\$\]", match =>
            {
                var root = System.Web.HttpContext.Current?.Request.ApplicationPath ?? "/";
                return root + (root.EndsWith("/") ? "" : "/") + "Document/Get/" + match.Groups[1].Value;
            });
            return (documents ?? new List<tDocument>()).Where(d => !shown.Contains(d.iDocumentId)).ToList();
        }

        /// <summary>
        /// The original message quoted under a reply or forward: a header (from, sent, to, copy,
        /// subject) and the original text. escape(text, textIsHtml) makes each value safe for
        /// HTML; Compact puts the header in one block of lines.
        /// </summary>
        public static string RenderOriginalMessage(tAct act, int style, Func<string, bool, string> escape)
        {
            if (act == null)
                return string.Empty;
            escape = escape ?? ((text, isHtml) => isHtml ? text : WebUtility.HtmlEncode(text));
            string from = string.IsNullOrEmpty(act.sActFromEmail) ? act.sActFrom
                : string.IsNullOrEmpty(act.sActFrom) ? act.sActFromEmail : act.sActFrom + " <" + act.sActFromEmail + ">";
            if (string.IsNullOrEmpty(from))
                from = act.ActFromPerson?.sPerson;

            var head = new StringBuilder();
            Action<string, string> line = (label, value) =>
            {
                if (!string.IsNullOrEmpty(value))
                    head.Append("<b>" + WebUtility.HtmlEncode(label) + ":</b> " + escape(value, false) + "<br>");
            };
            line(Resources.Localization.From, from);
            line(Resources.Localization.DateTime, act.dAct.ToString("g"));
            line(Resources.Localization.To, act.sActTo);
            line(Resources.Localization.Copy, act.sActCc);
            line(Resources.Localization.Subject, act.sAct);

            string body = !string.IsNullOrEmpty(act.ActHtml) ? escape(act.ActHtml, true) : (escape(act.mActNotice ?? string.Empty, false) ?? string.Empty).Replace("\n", "<br>");
            string headHtml = style == (int)RenderOrigMsgStyle.Compact
                ? "<div>" + head + "</div>"
                : "<div style=\"border-top:solid #E1E1E1 1.0pt;padding:3.0pt 0 0 0\">" + head + "</div>";
            return "<br><div id=\"origmsg\"></div><hr id=\"origmsg\">" + headHtml + "<br>" + body;
        }

        /// <summary>
        /// Splits an HTML document into its body's inner HTML (returned) and its head's inner HTML
        /// (head); a fragment without html/body is all body.
        /// </summary>
        public static string ExtractBodyAndHead(string html, out string head)
        {
            var document = Load(html);
            head = document.DocumentNode.Descendants("head").FirstOrDefault()?.InnerHtml ?? string.Empty;
            var body = document.DocumentNode.Descendants("body").FirstOrDefault();
            if (body != null)
                return body.InnerHtml;
            foreach (var node in document.DocumentNode.Descendants("head").ToList())
                node.Remove();
            var root = document.DocumentNode.Descendants("html").FirstOrDefault();
            return root != null ? root.InnerHtml : document.DocumentNode.OuterHtml;
        }

        /// <summary>
        /// Keeps only the style sheets of a quoted message's head (no scripts, titles or meta
        /// tags), so that the head can go into the reply's page.
        /// </summary>
        public static string PrepareHtmlHead(string head)
        {
            if (string.IsNullOrEmpty(head))
                return string.Empty;
            var document = Load(head);
            return string.Concat(document.DocumentNode.Descendants("style").Select(s => s.OuterHtml));
        }

        #endregion
    }
}
