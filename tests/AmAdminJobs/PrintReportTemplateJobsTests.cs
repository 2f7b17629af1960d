using System;
using System.IO;
using System.Web.Mvc;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.AmAdminJobs
{
    /// <summary>Print report templates (Controllers/Admin/PrintReportTemplateController).</summary>
    public class PrintReportTemplateJobsTests
    {
        [Fact]
        public void TemplateIsRenamedWithItsBodyUploadedRefusedWithoutABodyAndDeleted()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                int id = db.ExecuteScalar<int>("insert into PrintReportTemplate (Name, LastModified) values (@name, GETUTCDATE()); select cast(SCOPE_IDENTITY() as int)", new { name = AmRows.Unique("Handover") });
                var edit = web.Controller<PrintReportTemplateController>("Edit");
                var page = edit.Edit(id);
                string first = db.QuerySingle<string>("select Name from PrintReportTemplate where id = @id", new { id });
                Assert.Contains("value=\"" + first + "\"", web.Html(edit, page));
                var form = (PrintReportTemplateEditModel)((ViewResult)page).Model;
                var html = new MemoryStream(System.Text.Encoding.UTF8.GetBytes("<html><body>{Name}</body></html>"));
                Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore.DocumentsStore.GetStore().Add(form.Attachments.UniqueUploadId,
                    new tDocument { sDocument = "body.htm", sDocumentContentType = "text/html" }, html);
                form.Name = AmRows.Unique("Transfer");

                Assert.IsType<RedirectToRouteResult>(web.Controller<PrintReportTemplateController>("Edit").Edit(form, false));
                var template = db.QuerySingle("select Name, LastModifiedByPersonId from PrintReportTemplate where id = @id", new { id });
                Assert.Equal(form.Name, (string)template.Name);
                Assert.Equal(web.Person.Details.iPersonId, (int)template.LastModifiedByPersonId);
                int document = db.QuerySingle<int>("select iDocumentId from tDocument where PrintReportTemplateId = @id and sDocument = 'body.htm'", new { id });
                var list = web.Controller<PrintReportTemplatesController>("Index");
                Assert.Contains(form.Name, web.Html(list, list.Index()));
                var select = web.Controller<PrintReportTemplatesController>("SelectTemplate");
                Assert.Contains(form.Name, web.Html(select, select.SelectTemplate()));
                var recipient = web.Controller<PrintReportTemplatesController>("TransferInnerSelectUser");
                Assert.Contains("name=\"RecipientUser.Name\" type=\"text\" value=\"" + form.Name + "\"",
                    web.Html(recipient, recipient.TransferInnerSelectUser("{\"ObjectId\":1,\"Name\":\"" + form.Name + "\"}", "RecipientUser")));

                var emptied = (PrintReportTemplateEditModel)((ViewResult)web.Controller<PrintReportTemplateController>("Edit").Edit(id)).Model;
                emptied.AttachmentsToDelete = document.ToString();
                var refused = web.Controller<PrintReportTemplateController>("Edit");
                refused.Edit(emptied, false);
                Assert.False(refused.ModelState.IsValid);

                web.Controller<PrintReportTemplateController>("Delete").Delete(id + ",");
                Assert.Equal(0, db.ExecuteScalar<int>("select count(*) from tDocument where PrintReportTemplateId = @id", new { id }));
                Assert.Equal(0, db.ExecuteScalar<int>("select count(*) from PrintReportTemplate where id = @id", new { id }));
            }
        }
    }
}
