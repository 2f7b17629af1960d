using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Mvc;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Newtonsoft.Json;
using Xunit;

namespace Mimerex.Tests.AmScreens
{
    /// <summary>A report of an object's assets printed from a template and kept as a document (Controllers/AM/PrintController).</summary>
    public class PrintJobsTests
    {
        [Fact]
        public void ReportOfTheObjectsAssetsIsPreviewedFromItsTemplateAndItsPdfKeptAsADocumentOfTheObject()
        {
            using (var db = AmRows.Open())
            {
                string office = AmRows.Unique("Office"), name = AmRows.Unique("Laptop");
                int documentId;
                using (var web = new WebRequest(AmRows.Administrator(db)))
                {
                    int nodeId = AmRows.Node(db, office, parentId: AmRows.Node(db, "Site")), laptopTemplateId = AmRows.Node(db, name, template: true);
                    db.Execute("insert into tblProperty (lintNodeId, lintKindId, txtValue, bolInheritable) select @laptopTemplateId, intKindId, 'INV-7', 0 from tblKind where intKindCode = 11", new { laptopTemplateId });
                    web.Controller<ObjectController>("CreateNewObject").CreateNewObject(nodeId, laptopTemplateId);
                    int templateId = db.ExecuteScalar<int>("insert into PrintReportTemplate (Name, LastModified) values (@name, getutcdate()); select cast(SCOPE_IDENTITY() as int)", new { name = AmRows.Unique("Report") });
                    db.Execute("insert into tDocument (sDocument, sDocumentContentType, oDocument, PrintReportTemplateId) values ('report.htm', 'text/html', @html, @templateId)",
                        new { html = Encoding.UTF8.GetBytes("<html><body><p>No. @Model.DocumentNumber</p><table><tr><td>@Node.Name</td></tr></table></body></html>"), templateId });
                    int folderId = db.ExecuteScalar<int>("insert into DocumentFolder (Name, Objects) values ('Reports', 1); select cast(SCOPE_IDENTITY() as int)");
                    db.Execute("insert into DocumentFolderRight (DocumentFolderId, PersonId, CanRead, CanModify, CanDelete) values (@folderId, @personId, 1, 1, 1)", new { folderId, personId = web.Person.Details.iPersonId });

                    var print = web.Controller<PrintController>();
                    var dialog = print.Index(nodeId.ToString(), false);
                    Assert.Contains(office, web.Html(print, dialog));
                    var form = (ObjectsPrintModel)((PartialViewResult)dialog).Model;
                    Assert.Equal(office, form.FirstObjectName);
                    Assert.Contains(form.DocumentFolderList, f => f.Value == folderId.ToString());
                    var template = JsonConvert.DeserializeObject<PrintReportTemplateInfo[]>(form.PrintReportTemplateInfoData).Single(t => t.Id == templateId);
                    form.PrintReportTemplateInfoData = JsonConvert.SerializeObject(template);
                    form.DocumentNumber = "P-1";
                    form.DocumentFolderId = folderId;

                    var previewing = web.Controller<PrintController>("PrintPreview");
                    var previewPage = previewing.PrintPreview(form);
                    var preview = (PrintObjectPreviewViewModel)((ViewResult)previewPage).Model;
                    Assert.Contains(name, web.Html(previewing, previewPage));
                    Assert.Contains("No. P-1", preview.Html);
                    Assert.Contains("<td>" + name + "</td>", preview.Html);

                    var generated = (JsonResult)web.Controller<PrintController>("GeneratePdf").GeneratePdf(new GeneratePdfModel
                        { Html = preview.Html, DocumentNumber = "P-1", GenerateNewDocument = true, ObjectIds = nodeId.ToString(), DocumentFolderId = folderId, IssuedDate = DateTime.UtcNow, TransferConfirmType = 1 });
                    documentId = (int)generated.Data;
                    Assert.Contains(Localization.PrintTemplateIsReady, web.Html(print, print.PrintSuccessful(ObjectsPrintModel.TransferConfirmType.Paper)));
                    Assert.Equal(new[] { nodeId }, db.Query<int>("select lintNodeId from NodeDocument where AMDocumentId = @documentId", new { documentId }));
                }
                // A page rendered sends the response's headers, which GetFile sets: the file in a request of its own.
                using (var web = new WebRequest(AmRows.Administrator(db)))
                {
                    var pdf = (FileContentResult)web.Controller<PrintController>("GetFile").GetFile(documentId);
                    Assert.Equal("application/pdf", pdf.ContentType);
                    Assert.Contains(name, Encoding.UTF8.GetString(pdf.FileContents));
                }
            }
        }

        /// <summary>
        /// The print dialog's parties chosen as Scripts/printPreview.js chooses them (a picker's item through
        /// PrintReportTemplates/TransferInnerSelectUser or TransferOuterSelectOrganization, whose fields then post with the
        /// form under the party's name): the chosen user is the receiver of the template's preview; the chosen
        /// organization's fields carry its address.
        /// </summary>
        [Fact]
        public void PreviewShowsTheUserAndTheOrganizationChosenForTheParties()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                int nodeId = AmRows.Node(db, AmRows.Unique("Office"), parentId: AmRows.Node(db, "Site"));
                var user = AssetCheckJobsTests.AssetInCheck(db);
                db.Execute("insert into tblDict (lintClassId, txtText) select 7, 'User' where not exists (select 1 from tblDict where lintClassId = 7)");
                int templateId = db.ExecuteScalar<int>("insert into PrintReportTemplate (Name, LastModified) values (@name, getutcdate()); select cast(SCOPE_IDENTITY() as int)", new { name = AmRows.Unique("Letter") });
                db.Execute("insert into tDocument (sDocument, sDocumentContentType, oDocument, PrintReportTemplateId) values ('letter.htm', 'text/html', @html, @templateId)",
                    new { html = Encoding.UTF8.GetBytes("<html><body><p>To @Model.Receiver.Name</p></body></html>"), templateId });
                string userFields = web.Html(web.Controller<PrintReportTemplatesController>("TransferInnerSelectUser"), web.Controller<PrintReportTemplatesController>("TransferInnerSelectUser")
                    .TransferInnerSelectUser(JsonConvert.SerializeObject(new { ObjectId = user.userNodeId, Name = user.login, PersonalNumber = "P7", Location = "Hall" }), "RecipientUser"));
                var form = (ObjectsPrintModel)((PartialViewResult)web.Controller<PrintController>().Index(nodeId.ToString(), false)).Model;
                form.RecipientUser = Party(userFields, "RecipientUser");
                form.PrintReportTemplateInfoData = JsonConvert.SerializeObject(JsonConvert.DeserializeObject<PrintReportTemplateInfo[]>(form.PrintReportTemplateInfoData).Single(t => t.Id == templateId));
                var preview = (PrintObjectPreviewViewModel)((ViewResult)web.Controller<PrintController>("PrintPreview").PrintPreview(form)).Model;
                Assert.Contains("To " + user.login, preview.Html);

                // An outer transfer's preview (its .rep and .xsl: GetXmlNodeTreeData, FOR XML over the schema's Internal.fnXml*
                // functions) doesn't run on the SQL Server stand-in: the organization's fields are those the form posts.
                string organizationFields = web.Html(web.Controller<PrintReportTemplatesController>("TransferOuterSelectOrganization"), web.Controller<PrintReportTemplatesController>("TransferOuterSelectOrganization")
                    .TransferOuterSelectOrganization(JsonConvert.SerializeObject(new { ObjectId = nodeId, Name = "Branch", Location = "Main Street 1" }), "RecipientOrganization"));
                var organization = Party(organizationFields, "RecipientOrganization");
                Assert.Equal((nodeId, "Branch", "Main Street 1"), (organization.ObjectId, organization.Name, organization.Location));
            }
        }

        /// <summary>A party as the form posts its fields (prefix.ObjectId, .Name, .Location, .PersonalNumber) from their HTML.</summary>
        private static PrintTemplateTransferObject Party(string html, string prefix)
        {
            Func<string, string> field = name => System.Web.HttpUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(html, "name=\"" + prefix + "." + name + "\"[^>]*value=\"([^\"]*)\"").Groups[1].Value);
            return new PrintTemplateTransferObject { ObjectId = int.Parse(field("ObjectId")), Name = field("Name"), Location = field("Location"), PersonalNumber = field("PersonalNumber") };
        }

        [Fact]
        public void ObjectsPreviewFromAHandoverTemplateUploadedOnTheTemplateFormIsAHandover()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                int nodeId = AmRows.Node(db, AmRows.Unique("Office"), parentId: AmRows.Node(db, "Site"));
                int templateId = db.ExecuteScalar<int>("insert into PrintReportTemplate (Name, LastModified) values (@name, getutcdate()); select cast(SCOPE_IDENTITY() as int)", new { name = AmRows.Unique("Handover") });
                var edit = (PrintReportTemplateEditModel)((ViewResult)web.Controller<PrintReportTemplateController>("Edit").Edit(templateId)).Model;
                DocumentsStore.GetStore().Add(edit.Attachments.UniqueUploadId, new tDocument { sDocument = "handover.htm", sDocumentContentType = "text/html" },
                    new MemoryStream(Encoding.UTF8.GetBytes("<html><body>@Model.PrintTemplateType = TransferInnerDifferential<table><tr><td>@Node.Name</td></tr></table></body></html>")));
                web.Controller<PrintReportTemplateController>("Edit").Edit(edit, false);

                var form = (ObjectsPrintModel)((PartialViewResult)web.Controller<PrintController>().Index(nodeId.ToString(), false)).Model;
                form.PrintReportTemplateInfoData = JsonConvert.SerializeObject(JsonConvert.DeserializeObject<PrintReportTemplateInfo[]>(form.PrintReportTemplateInfoData).Single(t => t.Id == templateId));
                form.GenerateNewDocument = true;
                var previewing = web.Controller<PrintController>("PrintPreview");
                string page = web.Html(previewing, previewing.PrintPreview(form));
                Assert.Contains("name=\"PrintTemplateType\" type=\"hidden\" value=\"TransferInner\"", page);
                Assert.Contains("name=\"GenerateNewDocument\" type=\"hidden\" value=\"True\"", page);
            }
        }
    }
}
