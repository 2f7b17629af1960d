/*
 * Decides whether a file name is allowed by its extension and rewrites message and article HTML
 * around inline images. Validation reads the global whitelist and blacklist from DbProperty, and a
 * non-empty whitelist takes precedence over the blacklist; the error message follows the same
 * precedence. GetCIDsFromHtml finds [$cid:N$] placeholders inside tags, and the InsertIntextImage
 * methods swap them for Document controller URLs. The Remove methods strip img tags either by the
 * stored document's type or by image GUID. The URL-building methods need a current HTTP request
 * for their UrlHelper.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public class AttachmentHelper
    {
        public static bool IsAttachmentTypeValid(string attachment)
        {
            return AttachmentHelper.IsAttachmentTypeValid(attachment, DbProperty.GlobalAttachmentBlacklist, DbProperty.GlobalAttachmentWhitelist);
        }

        public static bool AreAllAttachmentsValid(IEnumerable<string> attachments)
        {
            // A null sequence counts as valid, and when both lists are empty every name passes
            // unchecked, so blank names do not throw on this path.
            if (attachments == null) return true;
            var blackList = DbProperty.GlobalAttachmentBlacklist;
            var whiteList = DbProperty.GlobalAttachmentWhitelist;

            if (String.IsNullOrEmpty(blackList) && String.IsNullOrEmpty(whiteList))
            {
                return true;
            }

            return attachments.All(attachment => AttachmentHelper.IsAttachmentTypeValid(attachment, blackList, whiteList));
        }

        protected static bool IsAttachmentTypeValid(string attachment, string extensionsBlackList, string extensionsWhiteList)
        {
            // Blank names throw even when both lists are empty.
            if (String.IsNullOrWhiteSpace(attachment))
            {
                throw new ArgumentException(null, nameof(attachment));
            }

            // A non-empty whitelist decides alone. Example with whitelist "pdf, .docx":
            // "Report.PDF" passes through the case-insensitive suffix match, "setup.exe" fails,
            // and the blacklist is not read.
            var whitelist = ParseExtensionsList(extensionsWhiteList);
            if (whitelist.Any())
            {
                return whitelist.Any(ext => attachment.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
            }

            // Reached only when the whitelist has no usable entry; a name ending in any
            // blacklisted extension is rejected.
            var blacklist = ParseExtensionsList(extensionsBlackList);
            return !blacklist.Any(ext => attachment.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
        }

        public static string MakeForbiddentAttachmentsErrorMessage()
        {
            var whitelist = DbProperty.GlobalAttachmentWhitelist;
            // Same precedence as validation: the whitelist text is shown when set, else the
            // blacklist text, both inserted unparsed.
            if (!String.IsNullOrEmpty(whitelist))
            {
                return String.Format(Localization.CantUploadAttachmentForSecurityReasonWhiteList, whitelist);
            }
            else
            {
                var blacklist = DbProperty.GlobalAttachmentBlacklist;
                return String.Format(Localization.CantUploadAttachmentForSecurityReasonBlackList, blacklist);
            }
        }

        private static IEnumerable<string> ParseExtensionsList(string extensions)
        {
            if (extensions == null)
            {
                return Enumerable.Empty<string>();
            }
            // Example: " .pdf, docx ,," splits into " .pdf", " docx ", "", "", trims spaces and
            // dots from both ends and yields pdf and docx; null gives an empty sequence.
            char[] trimChars = new char[] { ' ', '.' };
            return extensions.Split(',').Select(p => p.Trim(trimChars)).Where(s => !string.IsNullOrEmpty(s));
        }

        public static string RemoveProhibitedKBArticleIntextImages(string articleHtml)
        {
            if (!articleHtml.Contains("<img"))
            {
                return articleHtml;
            }

            // Matches img tags ending in "/>" whose text contains /Document/Get/ and digits; group
            // 1 is the whole tag, group 2 the document id.
            var imgPattern = "(<img\\s[^>]*/Document/Get/(\\d*)[^/]*/>)";
            var matches = Regex.Matches(articleHtml, imgPattern);

            foreach (Match match in matches)
            {
                var fullImgTag = match.Groups[1].Value;
                var docId = int.Parse(match.Groups[2].Value);

                // The stored document's name, checked against the current global lists, decides
                // whether the tag stays; a rejected tag is removed by its escaped literal text.
                var doc = tDocument.Get(docId);
                var isValid = IsAttachmentTypeValid(doc.sDocument);
                if (!isValid)
                {
                    articleHtml = Regex.Replace(articleHtml, Regex.Escape(fullImgTag), "");
                }
            }

            return articleHtml;
        }

        public static string RemoveIntextImageFromHtml(Guid ImageId, string message)
        {
            // Drops every img tag whose text contains the GUID in its default hyphenated form,
            // case-insensitively, together with an optional closing </img>.
            return Regex.Replace(message, "<img\\s[^>]*" + ImageId.ToString() + "[^>]*>(?:\\s*?</img>)?", "", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Turns each placeholder into a Document/Get link for its id and hands back, through
        /// newAttachmentList, the working copy of the attachments after entries with that id are
        /// taken out.
        /// </summary>
        public static string InsertIntextImageToHtml(string message, IEnumerable<tDocument> attachmentList, out IEnumerable<tDocument> newAttachmentList)
        {
            message = message ?? "";
            var urlHelper = new System.Web.Mvc.UrlHelper(HttpContext.Current.Request.RequestContext);
            var attachments = attachmentList.ToList();

            foreach (var attachment in AttachmentHelper.GetCIDsFromHtml(message))
            {
                for (int i = 0; i < attachments.Count(); i ++)
                {
                    if (attachments[i].iDocumentId == attachment.Item1)
                    {
                        attachments.RemoveAt(i);
                    }
                }
                // string.Replace swaps every occurrence, so a repeated placeholder is handled in
                // one pass.
                message = message.Replace(attachment.Item2, UrlHelperExtensions.DefaultAction(urlHelper, "Get", "Document", new { Id = attachment.Item1 }));
            }

            newAttachmentList = attachments;

            return message;
        }

        /// <summary>
        /// Placeholders are handled from the last position to the first; tenantId joins the route
        /// only when positive, so the default -1 yields a link with Id alone.
        /// </summary>
        public static string InsertIntextImageToHtml(string message, int tenantId = -1)
        {
            message = message ?? "";
            var urlHelper = new System.Web.Mvc.UrlHelper(HttpContext.Current.Request.RequestContext);

            foreach (var attachment in AttachmentHelper.GetCIDsFromHtml(message, true))
            {
                var routeValue = new System.Web.Routing.RouteValueDictionary();
                routeValue.Add("Id", attachment.Item1);
                if (tenantId > 0)
                {
                    routeValue.Add("tenantId", tenantId);
                }
                message = message.Replace(attachment.Item2, UrlHelperExtensions.DefaultAction(urlHelper, "Get", "Document", routeValue));
            }

            return message;
        }

        /// <summary>
        /// For each placeholder only the first file stored under uniqueUploadId is examined: its
        /// key is used when its OriginalId equals the placeholder id, otherwise that id is copied
        /// into the store and the last key returned by Copy is used. An empty store also triggers a
        /// copy. The store is re-read per placeholder, so earlier copies are seen.
        /// </summary>
        public static string InsertIntextImageTemporaryToHtml(string message, Guid uniqueUploadId)
        {
            message = message ?? "";
            var urlHelper = new System.Web.Mvc.UrlHelper(HttpContext.Current.Request.RequestContext);
            var store = DocumentsStore.GetStore();

            foreach (var attachment in AttachmentHelper.GetCIDsFromHtml(message))
            {
                var attachments = store.GetFiles(uniqueUploadId);
                foreach (var file in attachments.Keys)
                {
                    Guid newId = Guid.Empty;
                    if (attachments[file].OriginalId != attachment.Item1)
                    {
                        newId = store.Copy(uniqueUploadId, attachment.Item1).LastOrDefault().Key;
                    }
                    message = message.Replace(attachment.Item2, UrlHelperExtensions.DefaultAction(urlHelper, "Temporary", "Document", new { Id = newId == Guid.Empty ? file : newId, uniqueId = uniqueUploadId }));
                    break;
                }

                if (attachments.Count() == 0)
                {
                    Guid newId = store.Copy(uniqueUploadId, attachment.Item1).LastOrDefault().Key;
                    message = message.Replace(attachment.Item2, UrlHelperExtensions.DefaultAction(urlHelper, "Temporary", "Document", new { Id = newId, uniqueId = uniqueUploadId }));
                }
            }

            return message;
        }

        public static IEnumerable<int> GetIntextImgCIDsFromHtml(string message)
        {
            return GetCIDsFromHtml(message).Select(i => i.Item1);
        }

        public static List<Tuple<int, string>> GetCIDsFromHtml(string message, bool orderDesc = false)
        {
            List<Tuple<int, string>> CidList = new List<Tuple<int, string>>();
            Regex r = new Regex(@"(\[\$cid:[0-9]+\$\])");
            var mc = r.Matches(message);
            var matches = !orderDesc ? mc.Cast<Match>().ToList() : mc.Cast<Match>().OrderByDescending(m => m.Index).ToList();

            foreach (Match m in matches)
            {
                // A placeholder is kept only inside an open tag, where the last '<' before it
                // follows the last '>'. Example: in <img src="[$cid:12$]"> the '<' is at 0 and no
                // '>' precedes, so (12, "[$cid:12$]") is kept; in <p>[$cid:12$]</p> the '>' at 2
                // follows the '<' at 0, so it is skipped.
                int imgStartTagIndex = message.Substring(0, m.Index).LastIndexOf('<');
                int imgEndTagIndex = message.Substring(0, m.Index).LastIndexOf('>');

                if (imgStartTagIndex >= imgEndTagIndex && imgStartTagIndex != -1)
                {
                    // Digit runs beyond the int range make Convert.ToInt32 throw.
                    var cid = Convert.ToInt32(m.Value.Replace("[$cid:", "").Replace("$]", ""));
                    CidList.Add(new Tuple<int, string>(cid, m.Value));
                }
            }
            return CidList;
        }
    }
}
