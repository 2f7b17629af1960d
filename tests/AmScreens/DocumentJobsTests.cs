using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Mvc;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mimerex.Tests.AmScreens
{
    /// <summary>Attachments uploaded, downloaded and removed (Controllers/Common/DocumentController).</summary>
    public class DocumentJobsTests
    {
        private static string Text(Stream stream) => new StreamReader(stream).ReadToEnd();

        [Fact]
        public void UploadedFileIsKeptForTheFormUntilItIsRemoved()
        {
            using (var web = new WebRequest())
            {
                var form = Guid.NewGuid();
                PostedFile.Post(web.Context.Request, ("notes.txt", Encoding.UTF8.GetBytes("first line")));

                Assert.IsType<JsonResult>(web.Controller<DocumentController>("Upload").Upload(form, true));

                var file = DocumentsStore.GetStore().GetFiles(form).Single();
                Assert.Equal("notes.txt", file.Value.sDocument);
                var downloaded = (FileStreamResult)web.Controller<DocumentController>("Temporary").Temporary(file.Key, form);
                Assert.Equal("first line", Text(downloaded.FileStream));
                web.Controller<DocumentController>("RemoveTemporary").RemoveTemporary(file.Key, form);
                Assert.Empty(DocumentsStore.GetStore().GetFiles(form));
            }
        }

        [Fact]
        public void ObjectsAttachmentIsDownloadedCopiedIntoAFormAndRemoved()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                int nodeId = AmRows.Node(db, "Scanner");
                int documentId = db.ExecuteScalar<int>("insert into tDocument (sDocument, oDocument, NodeId) values ('manual.txt', @content, @nodeId); select cast(SCOPE_IDENTITY() as int)",
                    new { content = Encoding.UTF8.GetBytes("press start"), nodeId });

                var file = (FileContentResult)web.Controller<DocumentController>("Get").Get(documentId);
                Assert.Equal("press start", Encoding.UTF8.GetString(file.FileContents));

                var form = Guid.NewGuid();
                Assert.IsType<JsonResult>(web.Controller<DocumentController>("InsertExistingDocuments").InsertExistingDocuments(form, new[] { documentId }));
                var copy = DocumentsStore.GetStore().GetFiles(form).Single().Value;
                Assert.Equal(("manual.txt", "press start"), (copy.sDocument, Text(copy.GetStream())));

                web.Controller<DocumentController>("Remove").Remove(documentId);
                Assert.Equal(0, db.ExecuteScalar<int>("select count(*) from tDocument where iDocumentId = @documentId", new { documentId }));
            }
        }

        [Fact]
        public void PastedImageIsKeptForTheFormAndAnObjectsImageShownAsAThumbnail()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                var png = new MemoryStream();
                new Bitmap(40, 20).Save(png, ImageFormat.Png);
                var form = Guid.NewGuid();
                PostedFile.Post(web.Context.Request, ("pasted", png.ToArray()));

                Assert.IsType<JsonResult>(web.Controller<DocumentController>("UploadImage").UploadImage(form, true));
                Assert.Equal("pasted.png", DocumentsStore.GetStore().GetFiles(form).Single().Value.sDocument);

                int documentId = db.ExecuteScalar<int>("insert into tDocument (sDocument, oDocument, NodeId) values ('photo.png', @content, @nodeId); select cast(SCOPE_IDENTITY() as int)",
                    new { content = png.ToArray(), nodeId = AmRows.Node(db, "Camera") });
                Assert.Equal(documentId, ((tDocument)((PartialViewResult)web.Controller<DocumentController>("ModalImage").ModalImage(documentId)).Model).iDocumentId);
                web.Controller<DocumentController>("GetImageThumbnail").GetImageThumbnail(documentId, 10, 10);
                Assert.Equal("image/png", web.Context.Response.ContentType, ignoreCase: true);
            }
        }

        [Fact]
        public void ArticlesAttachmentsButItsInlinePicturesAreCopiedIntoAForm()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                int articleId = db.ExecuteScalar<int>("insert into tArticle (sArticle) values ('Printer setup'); select cast(SCOPE_IDENTITY() as int)");
                int[] ids = new[] { "inline.png", "guide.pdf" }.Select(name => db.ExecuteScalar<int>(
                    "insert into tDocument (sDocument, oDocument, liDocumentArticleId) values (@name, @content, @articleId); select cast(SCOPE_IDENTITY() as int)",
                    new { name, content = new byte[] { 1, 2 }, articleId })).ToArray();
                db.Execute("update tArticle set HtmlArticle = @html where iArticleId = @articleId", new { html = $"<p>[$CID:{ids[0]}$]</p>", articleId });
                var form = Guid.NewGuid();

                var copied = JArray.FromObject(((JsonResult)web.Controller<DocumentController>("CopyFromKBArticle").CopyFromKBArticle(form, articleId, false)).Data);
                Assert.Equal(new[] { "guide.pdf" }, copied.Select(c => (string)c["name"]));
                Assert.Equal(new[] { "guide.pdf" }, DocumentsStore.GetStore().GetFiles(form).Values.Select(d => d.sDocument));
                var prohibited = JObject.FromObject(((JsonResult)web.Controller<DocumentController>("HasKBArticleProhibitedAttachment").HasKBArticleProhibitedAttachment(form, articleId)).Data);
                Assert.False((bool)prohibited["hasProhibited"]);
            }
        }

        [Fact]
        public void PrintTemplateIsMadeFromItsUploadedFileUnderAFreeName()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                string name = AmRows.Unique("Protocol");
                int[] ids = Enumerable.Range(0, 2).Select(i =>
                {
                    PostedFile.Post(web.Context.Request, (name + ".htm", Encoding.UTF8.GetBytes("<html><body>@Model.DocumentNumber</body></html>")));
                    var result = (JsonResult)web.Controller<DocumentController>("UploadPrintReportTemplates").UploadPrintReportTemplates();
                    return (int)result.Data.GetType().GetProperty("id").GetValue(result.Data);
                }).ToArray();

                Assert.Equal(new[] { name, name + " 2" }, ids.Select(id => db.QuerySingle<string>("select Name from PrintReportTemplate where id = @id", new { id })));
                Assert.Equal(name + ".htm", db.QuerySingle<string>("select sDocument from tDocument where PrintReportTemplateId = @id", new { id = ids[0] }));
            }
        }
    }
}
