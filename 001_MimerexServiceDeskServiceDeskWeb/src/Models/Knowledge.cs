/*
 * Loads, displays, saves and soft-deletes knowledge articles, which are tArticle rows with
 * attachments, inline images and links to help-desk sections. GetArticle reads a row and its
 * attachments, then prepares the HTML either for display or for editing. For editing, in-text
 * images are copied into the upload store under UniqueUploadId. Execute saves in a fixed order: it
 * deletes chosen attachments, gets an id for new articles, cleans and wraps the HTML, and saves
 * images from the store. It then updates the row, replaces the section links, saves uploaded
 * attachments and finally writes the binary copy. Each database step opens a ConnectionScope and
 * runs on its connection and transaction.
 */
using Mimerex.API.Utils;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class Knowledge : tArticle
    {
        public bool isPopup = false;
        /// <summary>
        /// Filled by GetArticle; after display preparation it holds only the attachments that were
        /// not placed into the HTML.
        /// </summary>
        public IList<tDocument> knowledgeAttachments { get; set; }

        [Display(Name = "Attachments", ResourceType = typeof(Resources.Localization))]
        public AttachmentsModel Attachments { get; set; }

        /// <summary>
        /// Ignore tells Dapper.Contrib to skip this property when mapping inserts and updates.
        /// </summary>
        [Ignore]
        public string AttachedToServices { get; set; }

        /// <summary>
        /// Comma-separated section ids read by UpdateArticleHdSection during Execute; null leaves
        /// the existing section links untouched.
        /// </summary>
        public string AttachedToServicesIds { get; set; }

        /// <summary>
        /// Store key for the editor's in-text images; a new Guid per instance, separate from
        /// Attachments.UniqueUploadId, which SaveAttachmentsFromStore uses.
        /// </summary>
        public Guid UniqueUploadId { get; set; }
        /// <summary>
        /// Comma-separated document ids removed at the start of Execute; parts that are not
        /// integers are ignored.
        /// </summary>
        public string AttachmentsToDelete { get; set; }
        /// <summary>
        /// Used by PrepareHtmlArticleForEdit to build Document action URLs that replace image
        /// references.
        /// </summary>
        public UrlHelper Url { get; set; }

        public bool Popup
        {
            get;
            set;
        }

        public bool ShowAttachedToService()
        {
            return PersonPrincipal.CurrentPerson.HaveAnySectionAnyRole() || PersonPrincipal.CurrentPerson.IsAnySectionExceptionalSolver();
        }

        public bool ShowErrorMessageForServices { get; set; }


        /// <summary>
        /// Reads HttpContext.Current, so it needs a current HTTP request. Dapper also calls this
        /// constructor when it materializes rows in GetArticle, so loading needs a request as well.
        /// </summary>
        public Knowledge() : base()
        {
            Attachments = new AttachmentsModel();
            UniqueUploadId = Guid.NewGuid();
            Url = new UrlHelper(HttpContext.Current.Request.RequestContext);
            Popup = false;
            ShowErrorMessageForServices = false;
        }

        public static Knowledge GetArticle(int id, bool editMode = false)
        {
            using (ScopeInfo scopeInfo = ConnectionScope.Get())
            {
                const string query = @"
                        SELECT * FROM tArticle WHERE iArticleId = @articleId 
                        ";
                QueryArgs qa = new QueryArgs();
                qa.Add("articleId", id);
                // FirstOrDefault yields null for an unknown id, and null is then returned to the
                // caller.
                Knowledge article = scopeInfo.Connection.Query<Knowledge>(query, qa, scopeInfo.Transaction).FirstOrDefault();
                if (article == null)
                    return null;

                // Content is not loaded (withContent false), and notPicturesInText keeps its
                // default of true.
                article.knowledgeAttachments = GetKnowledgeAttachments(id, false).ToList();
                article.Attachments = new AttachmentsModel();
                // editMode picks between display preparation and edit preparation; both leave a
                // null HtmlArticle unchanged.
                if (!editMode)
                {
                    article.PrepareHtmlArticle();
                }
                else
                {
                    article.PrepareHtmlArticleForEdit();
                }
                return article;
            }
        }

        /// <summary>
        /// InsertIntextImageToHtml returns the new HTML and, through the out argument, the
        /// attachments it did not use. Those leftovers replace knowledgeAttachments, so the list no
        /// longer repeats images that are shown in the text.
        /// </summary>
        private void PrepareHtmlArticle()
        {
            if (HtmlArticle == null)
                return;


            HtmlArticle = AttachmentHelper.InsertIntextImageToHtml(HtmlArticle, knowledgeAttachments, out var leftAttachments); ;
            HtmlArticle = StringLib.SecureTargetBlankLinks(HtmlArticle);
            knowledgeAttachments = leftAttachments.ToList();
        }

        /// <summary>
        /// For each CID pair, Item1 is matched against a stored file's OriginalId and passed to
        /// Copy, and Item2 is the text replaced in the HTML. Example: if the store holds one file
        /// whose OriginalId equals Item1, no file differs, nothing is copied, and the reference
        /// stays as it is.
        /// </summary>
        private void PrepareHtmlArticleForEdit()
        {
            if (HtmlArticle == null)
                return;
            var store = DocumentsStore.DocumentsStore.GetStore();
            var uploadedfiles = store.GetFiles(UniqueUploadId);

            var CIDs = AttachmentHelper.GetCIDsFromHtml(HtmlArticle);
            foreach (var cid in CIDs)
            {
                foreach (var guid in uploadedfiles.Keys)
                {
                    // The first stored file whose OriginalId differs triggers one copy and one
                    // replacement; break stops further copies for this CID.
                    if (uploadedfiles[guid].OriginalId != cid.Item1)
                    {
                        var newfile = store.Copy(UniqueUploadId, cid.Item1).Last();
                        HtmlArticle = HtmlArticle.Replace(cid.Item2, Url.DefaultAction("Temporary", "Document",
                            new { id = newfile.Key, uniqueId = UniqueUploadId }));
                        break;
                    }
                }
                // With an empty store the inner loop does nothing, so this branch copies the file
                // and points the HTML at the Get action by OriginalId.
                if (uploadedfiles.Count() == 0)
                {
                    var newfiles = store.Copy(UniqueUploadId, cid.Item1);
                    if (newfiles.Any())
                    {
                        HtmlArticle = HtmlArticle.Replace(cid.Item2, Url.DefaultAction("Get", "Document", new { id = newfiles.Last().Value.OriginalId }));
                    }
                }

            }
        }

        public static IList<tDocument> GetKnowledgeAttachments(int id, bool withContent, bool notPicturesInText = true)
        {
            using (ConnectionScope.Get())
            {
                // The list is built inside the scope, so the query has finished before the scope
                // is disposed.
                IList<tDocument> attach = tDocument.GetByArticle(id, withContent, notPicturesInText).ToList();

                return attach;
            }
        }

        /// <summary>
        /// A null id returns false without querying. Otherwise the result is true only when the
        /// function returns at least one row for this article and person.
        /// </summary>
        public static bool HaveKnowledgeRights(int? knowledgeId, int userId)
        {
            if (!knowledgeId.HasValue)
                return false;
            const string query = @"
                        SELECT COUNT(*) FROM dbo.ftCanManageKnowledge(@personId) WHERE ArticleId = @knowledgeId
                        ";
            QueryArgs qa = new QueryArgs();
            qa.Add("personId", userId);
            qa.Add("knowledgeId", knowledgeId);
            using (ScopeInfo scopeInfo = ConnectionScope.Get())
            {
                int result = scopeInfo.Connection.Query<int>(query, qa, scopeInfo.Transaction).FirstOrDefault();
                if (result == 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Soft delete: the row stays, Removed gets the current UTC time and the modifier is
        /// recorded. Ids of zero or less throw before any database access; an unknown positive id
        /// updates no rows and raises no error.
        /// </summary>
        public void Remove(int articleId)
        {
            if (articleId <= 0)
            {
                throw new InvalidOperationException();
            }

            using (ScopeInfo scopeInfo = ConnectionScope.Get())
            {
                const string query = @"UPDATE tArticle SET Removed=GETUTCDATE(), ModifierPersonId=@personId WHERE iArticleId = @articleId";
                ;
                QueryArgs qa = new QueryArgs();
                qa.Add("articleId", articleId);
                qa.Add("personId", PersonPrincipal.CurrentPersonId);

                scopeInfo.Connection.Execute(query, qa, scopeInfo.Transaction);
            }
        }

        /// <summary>
        /// Reverses Remove by clearing Removed; the same id check applies.
        /// </summary>
        public void RestoreRemoved(int articleId)
        {
            if (articleId <= 0)
            {
                throw new InvalidOperationException();
            }

            using (ScopeInfo scopeInfo = ConnectionScope.Get())
            {
                const string query =
                    @"UPDATE tArticle SET Removed=NULL, ModifierPersonId=@personId WHERE iArticleId = @articleId";
                ;
                QueryArgs qa = new QueryArgs();
                qa.Add("articleId", articleId);
                qa.Add("personId", PersonPrincipal.CurrentPersonId);

                scopeInfo.Connection.Execute(query, qa, scopeInfo.Transaction);
            }
        }

        /// <summary>
        /// Returns display text and an id list; id 0 gives two empty strings without a query.
        /// Example: four sections A, B, C, D give "A, B, C, ..." and all four ids joined by commas
        /// without spaces. Because the locale condition sits in WHERE, sections with no row for the
        /// current locale are dropped.
        /// </summary>
        public static ValueTuple<string, string> getAttachedToServices(int id)
        {
            if (id == 0) return new ValueTuple<string, string>("", "");
            using (ScopeInfo scopeInfo = ConnectionScope.Get())
            {
                string query = @"SELECT ths.LocalizedSection, ahs.SectionId
									FROM
									ArticleHdSection ahs
									LEFT JOIN vHdSectionLoc ths on ths.iHdSectionId = ahs.SectionId
									WHERE ArticleId = @articleId and ths.iHdSectionLocaleId = @LocaleId
									ORDER BY ths.sHdSection";

                // Columns map to the tuple by position: LocalizedSection to Item1 and SectionId to
                // Item2.
                List<ValueTuple<string, string>> lsectionNames = scopeInfo.Connection.Query<ValueTuple<string, string>>(query, new QueryArgs { { "articleId", id },  { "LocaleId", PersonPrincipal.CurrentPerson.LocaleId() } }, scopeInfo.Transaction).ToList();
                string result = "";
                string sectionIds = "";
                if (lsectionNames.Any())
                {
                    result = string.Join(", ", lsectionNames.Select(x => x.Item1).Take(3));
                    result += lsectionNames.Count > 3 ? ", ..." : "";
                    sectionIds = string.Join(",", lsectionNames.Select(x => x.Item2));
                }
                return new ValueTuple<string, string>(result, sectionIds);
            }
        }

        public void Execute()
        {
            using (ScopeInfo scopeInfo = ConnectionScope.Get())
            {
                tArticle article = this;
                if (AttachmentsToDelete != null)
                    DeleteAttachments(AttachmentsToDelete);
                // A new article gets an empty row first so that its identity id exists before
                // images, sections and attachments reference it.
                if (this.iArticleId == 0)
                    this.iArticleId = (int)scopeInfo.Connection.Insert(new tArticle(), scopeInfo.Transaction);

                // Scripts are stripped before the HTML is wrapped in the styled div.
                this.HtmlArticle = this.HtmlArticle.StripJavaScript(true);
                this.HtmlArticle = @"<div style=""" + API.Common.DbProperty.ServiceDesk_HtmlStyle + @""">" + this.HtmlArticle + @"</div>";
                // Needs iArticleId to be set, because stored images are linked through
                // liDocumentArticleId; it returns HTML with rewritten image references.
                this.HtmlArticle = tAct.SaveImagesFromStore(this.HtmlArticle, this.UniqueUploadId, "liDocumentArticleId", this.iArticleId, tAct.HtmlObjectType.KB, article);
                this.HtmlArticleBinaryExt = ".html";
                // The cast makes Dapper.Contrib use tArticle as the entity type.
                scopeInfo.Connection.Update((tArticle)this, scopeInfo.Transaction);

                UpdateArticleHdSection(iArticleId, AttachedToServicesIds);
                SaveAttachmentsFromStore();
                // Runs after the Update so that the binary column is computed in SQL from the HTML
                // just saved.
                string querybinary = @"UPDATE tArticle SET HtmlArticleBinary= 0xFFFE + CAST(HtmlArticle AS VARBINARY(MAX)) WHERE iArticleId = @articleId";
                QueryArgs qa = new QueryArgs { { "articleId", this.iArticleId } };
                scopeInfo.Connection.Execute(querybinary, qa, scopeInfo.Transaction);
            }
        }

        /// <summary>
        /// Example: "12, x,7" parses to 12 and 7. With no valid ids it returns without a query.
        /// Only parsed integers reach the SQL text, and the delete is limited to this article.
        /// </summary>
        private void DeleteAttachments(string attchs)
        {
            var documentIds = attchs.Split(',')
                .Select(s => int.TryParse(s.Trim(), out int value) ? (int?)value : null)
                .Where(v => v.HasValue)
                .Select(v => v.Value)
                .ToList();
            if (!documentIds.Any())
                return;
            using (ScopeInfo scopeInfo = ConnectionScope.Get())
            {
                string query = "DELETE FROM tDocument WHERE liDocumentArticleId = @articleId AND iDocumentId IN (" + string.Join(",", documentIds) + ")";
                scopeInfo.Connection.Execute(
                    query, new QueryArgs
                        { 
                            { "articleId", this.iArticleId },
                        }, scopeInfo.Transaction);
            }
        }


        private void SaveAttachmentsFromStore()
        {
            using (ScopeInfo scopeInfo = ConnectionScope.Get())
            {
                // Reads files under Attachments.UniqueUploadId, not the article's own
                // UniqueUploadId, and saves each one as a KB attachment of this article.
                var uploadedfiles = DocumentsStore.DocumentsStore.GetStore().GetFiles(this.Attachments.UniqueUploadId);
                foreach (var guid in uploadedfiles.Keys)
                {
                    uploadedfiles[guid].SaveAttachments(tAct.HtmlObjectType.KB, this.iArticleId);
                }
            }
        }

        /// <summary>
        /// Replaces all of an article's section links. Example: "3,-1,5" deletes the existing links
        /// and inserts 3 and 5, while an empty string deletes them all and inserts none. An id of 0
        /// skips the delete.
        /// </summary>
        private void UpdateArticleHdSection(int knowledgeId, string selectedSections)
        {
            if (selectedSections == null) return;
            List<string> ids = selectedSections.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            using (ScopeInfo scopeInfo = ConnectionScope.Get())
            {
                if (knowledgeId != 0)
                {
                    string query = "DELETE FROM ArticleHdSection WHERE ArticleId = @knowledgeId";
                    scopeInfo.Connection.Execute(
                        query, new QueryArgs
                        {
                        { "knowledgeId", knowledgeId },
                        }, scopeInfo.Transaction);
                }

                foreach (string id in ids)
                {
                    // -1 marks "no section" and is not inserted. int.Parse throws on non-numeric
                    // parts.
                    if (int.Parse(id) != -1)
                    {
                        ArticleHdSection articleHdSection = new ArticleHdSection();
                        articleHdSection.ArticleId = knowledgeId;
                        articleHdSection.SectionId = int.Parse(id);
                        scopeInfo.Connection.Insert(articleHdSection, scopeInfo.Transaction);
                    }
                }
            }
        }
    }
}
