using Mimerex.API.Common.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections.FormEditor;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation
{
    public class NewTicketFormTextBlockRepository : INewTicketFormTextBlockRepository
    {
        public int Insert(NewTicketFormTextBlock data)
        {
            using (var cs = ConnectionScope.Get())
            {
                // Dapper.Contrib returns the new key as a long; Convert.ToInt32 throws
                // OverflowException once it passes int.MaxValue.
                return Convert.ToInt32( cs.Connection.Insert(data, cs.Transaction));
            }
        }

        public IEnumerable<TextBlockModel> GetBySectionId(int sectionId)
        {
            using (var cs = ConnectionScope.Get())
            {
                // Dapper buffers by default, so the rows are read before the scope is disposed;
                // blocks come back in their stored Order.
                return cs.Connection.Query<TextBlockModel>("select * from NewTicketFormTextBlock where SectionId = @sectionId Order by [Order]", new { sectionId }, cs.Transaction);
            }
        }

        /// <summary>
        /// Removes the section's blocks and their documents, but keeps documents listed in except
        /// and the blocks that still own one of them.
        /// </summary>
        public void DeleteAllForSection(int sectionId, List<int> except)
        {
            using (var cs = ConnectionScope.Get())
            {
                // Documents go first, so the second delete sees only kept documents: a block
                // survives only if one of its documents is in except.
                cs.Connection.Query(@"
                    delete td
                    from tDocument td
                    join NewTicketFormTextBlock tb on tb.id = td.NewTicketFormTextBlockId
                    where tb.SectionId = @sectionId
                    and td.iDocumentId not in @except
                    ", new { sectionId, except }, cs.Transaction);

                cs.Connection.Query(@"
                    delete tb
                    from NewTicketFormTextBlock tb
                    left join tDocument td on td.NewTicketFormTextBlockId = tb.id
                    where tb.SectionId = @sectionId
                    and (td.iDocumentId is null or td.iDocumentId not in @except)", new { sectionId, except }, cs.Transaction);
            }
        }

        public NewTicketFormTextBlock GetById(int textBlockId)
        {
            using (var cs = ConnectionScope.Get())
            {
                return cs.Connection.QueryFirstOrDefault<NewTicketFormTextBlock>("select * from NewTicketFormTextBlock where id = @textBlockId", new { textBlockId }, cs.Transaction);
            }
        }

        public void Update(NewTicketFormTextBlock data)
        {
            
            using (var cs = ConnectionScope.Get())
            {
                 cs.Connection.Update(data, cs.Transaction);
            }
        }

        public void Delete(int textBlockId)
        {
            //prvni muzu mazat dokumenty ktere jsou v db ulozeny i s id tohoto blocku - tedy pouze do
            //tohoto sloupce se ulozi dokumenty, ktere byly nahrany pri vkladani noveho tiketu,
            //protoze v tu chvili jeste blocek nema id, dokumenty se ulozily do tmp storu a pri pridani
            //noveho tiketu se nasledne nahraly do db. V tu chvili uz je znama i hodnota id blocku
            //tedy je bezpecne pokud bude blok pozdeji smazan i tyto vazane dokumenty smazat.

            //obrazky, ktere vlozil uzivatel se uloz jeste pred ulozenim a existuje v tu chvili pouze cely detail tiketu bez id bloku
            //ale ty je ve finale lepsi nechat ulozene, protoze neni nikde uloveny konkretni blok k dokumentu, "nevi" odkud je dokument smazany
            //takze si je muze prohlizet i nadale v jine casti knowledge base odkazem.
            using (var cs = ConnectionScope.Get())
            {
                cs.Connection.Query(@"
                    delete 
                    from tDocument 
                    where NewTicketFormTextBlockId = @textBlockId", new { textBlockId }, cs.Transaction);
                

                cs.Connection.Query("delete from NewTicketFormTextBlock where id = @textBlockId", new { textBlockId }, cs.Transaction);
            }
        }

        /// <summary>
        /// Swaps temporary-document URLs for [$cid:id$] placeholders and drops from the temporary
        /// store any upload the text no longer mentions. An empty store returns the message
        /// unchanged with no attachments.
        /// </summary>
        public HtmlTextModel ReplaceTmpImageTags(string message, int textBlockId, Guid uniqueUploadId = default(Guid))
        {
            var store = DocumentsStore.GetStore();
            var temporaryDocuments = store.GetFiles(uniqueUploadId);
            // Needs a live request; HttpContext.Current is null outside one.
            var urlHelper = new UrlHelper(HttpContext.Current.Request.RequestContext);
            if (temporaryDocuments.Count == 0)
            {
                return new HtmlTextModel(message, Enumerable.Empty<IAttachment>());
            }

            foreach (var docId in temporaryDocuments.Keys)
            {
                // Only an exact match of the URL built with the same id and uniqueId route values
                // is replaced.
                message = message.Replace(urlHelper.DefaultAction("Temporary", "Document", new { id = docId, uniqueId = uniqueUploadId }), "[$cid:" + docId.ToString() + "$]");
                // Any occurrence of the id text keeps the upload, including inside its new
                // placeholder.
                if (message.IndexOf(docId.ToString()) == -1)
                {
                    store.Remove(uniqueUploadId, docId);
                }
            }

            IEnumerable<IAttachment> attachments = store.ToApiAttachments(uniqueUploadId);
            return new HtmlTextModel(message, attachments);
        }

        
        /// <summary>
        /// Turns each CID placeholder back into a Get URL for its document id; block.TextHtml is
        /// overwritten as well as returned.
        /// </summary>
        public string ReplaceCIDTags(TextBlockModel block)
        {
            UrlHelper urlHelper = new UrlHelper(HttpContext.Current.Request.RequestContext);
            foreach (var cid in AttachmentHelper.GetCIDsFromHtml(block.TextHtml, false))
            {
                RouteValueDictionary routeValueDictionary = new RouteValueDictionary();
                routeValueDictionary.Add("Id", cid.Item1);
                block.TextHtml = block.TextHtml.Replace(cid.Item2, urlHelper.DefaultAction("Get", "Document", routeValueDictionary));
            }
            return block.TextHtml;
        }

        /// <summary>
        /// Stores each attachment as a tDocument row inside one transaction and points its
        /// [$cid:UniqueName$] placeholder at the new row. The attachments are changed in place and
        /// the same collection is returned.
        /// </summary>
        public HtmlTextModel InsertTmpIntextImagesToDb(HtmlTextModel model)
        {
            var urlHelper = new UrlHelper(System.Web.HttpContext.Current.Request.RequestContext);
            using (var cs = ConnectionScope.Get())
            {
                var updatedHtmlText = model.HtmlText;
                cs.BeginTransaction();
                foreach (var attachment in model.Attachments)
                {
                    string sqlInsertTempDocument =
                        @"INSERT INTO tDocument(sDocument, sDocumentContentType, oDocument, Url, Created, CreatedByPersonId) VALUES(@sDocument, @sDocumentContentType, @oDocument, @Url, @Created, @CreatedByPersonId)
                    SELECT @id = SCOPE_IDENTITY()";
                    var param = new DynamicParameters();
                    param.Add("sDocument", attachment.Name, System.Data.DbType.String, System.Data.ParameterDirection.Input);
                    param.Add("sDocumentContentType", attachment.ContentType, System.Data.DbType.String, System.Data.ParameterDirection.Input);
                    param.Add("oDocument", attachment.GetStream(), System.Data.DbType.Binary, System.Data.ParameterDirection.Input);
                    param.Add("Url", attachment.Url, System.Data.DbType.String, System.Data.ParameterDirection.Input);
                    param.Add("Created", DateTime.UtcNow, System.Data.DbType.DateTime, System.Data.ParameterDirection.Input);
                    param.Add("CreatedByPersonId", PersonPrincipal.CurrentPersonId, System.Data.DbType.Int32, System.Data.ParameterDirection.Input);
                    param.Add("id", dbType: System.Data.DbType.Int32, direction: System.Data.ParameterDirection.Output);
                    cs.Connection.Execute(sqlInsertTempDocument, param, cs.Transaction);

                    // The output parameter holds the SCOPE_IDENTITY value only after Execute has
                    // run.
                    int id = param.Get<int>("id");
                    string url = urlHelper.DefaultAction("Get", "Document", new { id });
                    //hodnota sUrl v tDocument se v tomto pripade nepouziva - nahrazuje se v tomto metode zde o dva radky nize
                    updatedHtmlText = updatedHtmlText.Replace("[$cid:" + attachment.UniqueName.ToString() + "$]", url);
                    // Marks the attachment as embedded when its new URL now appears in the text.
                    var embeddedImage = updatedHtmlText.Contains(url);
                    attachment.EmbeddedImage = embeddedImage;
                    attachment.DocumentId = id;
                }

                // Reached only after every insert succeeded; an exception in any of them skips the
                // commit.
                cs.CommitTransaction();
                return new HtmlTextModel(updatedHtmlText, model.Attachments);
            }
        }

        public void FixAttachmentsTextBlockId(IEnumerable<AttachmentModel> attachments, int textBlockId)
        {
            //teoreticky nemuze nastat, je to fallback - pokud by doslo k tomuto tak zustanou vazby v radku blocku damage attachments a nemuzou se smazat, je navazan hledeni na id bloku
            if (textBlockId == 0)
            {
                return;
            }

            // Each update links a document to the block, which is what lets Delete(textBlockId)
            // remove it together with the block.
            foreach (var att in attachments)
            {
                using (var cs = ConnectionScope.Get())
                {
                    cs.Connection.Query("update tDocument set NewTicketFormTextBlockId = @textBlockId where iDocumentId = @attachmentId", new { textBlockId, attachmentId = att.DocumentId }, cs.Transaction);
                }

            }
        }

    }
}
