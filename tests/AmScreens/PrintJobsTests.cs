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

                // The organization's fields, as the form posts them (an outer transfer's preview shows its address:
                // OuterTransfersPreviewShowsTheObjectsAndTheChosenOrganizations).
                string organizationFields = web.Html(web.Controller<PrintReportTemplatesController>("TransferOuterSelectOrganization"), web.Controller<PrintReportTemplatesController>("TransferOuterSelectOrganization")
                    .TransferOuterSelectOrganization(JsonConvert.SerializeObject(new { ObjectId = nodeId, Name = "Branch", Location = "Main Street 1" }), "RecipientOrganization"));
                var organization = Party(organizationFields, "RecipientOrganization");
                Assert.Equal((nodeId, "Branch", "Main Street 1"), (organization.ObjectId, organization.Name, organization.Location));
            }
        }

        /// <summary>
        /// An outer transfer (a template whose .rep says "type = transfer outer", with its web.html and .xsl): the preview,
        /// the .xsl over the report's XML (the object and its objects with their properties, FOR XML over the schema's
        /// Internal.fnXml* functions, and the parties), shows the object, its laptop's inventory number and the addresses
        /// of the organizations chosen for the parties as the dialog's pickers post them.
        /// </summary>
        [Fact]
        public void OuterTransfersPreviewShowsTheObjectsAndTheChosenOrganizations()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                string office = AmRows.Unique("Office"), laptop = AmRows.Unique("Laptop");
                int nodeId = AmRows.Node(db, office, parentId: AmRows.Node(db, "Site"));
                db.Execute("insert into tblProperty (lintNodeId, lintKindId, txtValue, bolInheritable) select @laptopId, intKindId, 'INV-7', 0 from tblKind where intKindCode = 11",
                    new { laptopId = AmRows.Node(db, laptop, parentId: nodeId) });
                int templateId = db.ExecuteScalar<int>("insert into PrintReportTemplate (Name, LastModified) values (@name, getutcdate()); select cast(SCOPE_IDENTITY() as int)", new { name = AmRows.Unique("Outer") });
                string xsl = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:template match=\"/\">"
                    + "<xsl:for-each select=\"root/report/device/node\"><p><xsl:value-of select=\"name\" /></p>"
                    + "<xsl:for-each select=\"nodelist/node\"><p><xsl:value-of select=\"name\" />: <xsl:value-of select=\"proplist/prop/value\" /></p></xsl:for-each></xsl:for-each>"
                    + "<xsl:for-each select=\"root/report/originator/address\"><p>From <xsl:value-of select=\".\" /></p></xsl:for-each>"
                    + "<xsl:for-each select=\"root/report/receiver/address\"><p>To <xsl:value-of select=\".\" /></p></xsl:for-each>"
                    + "</xsl:template></xsl:stylesheet>";
                foreach (var (name, type, content) in new[] {
                    ("outer.rep", "text/plain", Encoding.ASCII.GetBytes("type = transfer outer\r\nflags = OwnProp, Children\r\n")),
                    ("web.html", "text/html", Encoding.UTF8.GetBytes("<html><head></head><body>[$xsl$]</body></html>")),
                    ("outer.xsl", "text/xml", Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(xsl)).ToArray()) })
                    db.Execute("insert into tDocument (sDocument, sDocumentContentType, oDocument, PrintReportTemplateId) values (@name, @type, @content, @templateId)", new { name, type, content, templateId });

                var form = (ObjectsPrintModel)((PartialViewResult)web.Controller<PrintController>().Index(nodeId.ToString(), false)).Model;
                var template = JsonConvert.DeserializeObject<PrintReportTemplateInfo[]>(form.PrintReportTemplateInfoData).Single(t => t.Id == templateId);
                Assert.Equal(PrintReportTemplateInfo.PrintTemplateType.TransferOuter, template.Type);
                form.PrintReportTemplateInfoData = JsonConvert.SerializeObject(template);
                foreach (var (party, name, location) in new[] { ("HandingOverOrganization", "Head office", "Main Square 5;Capital"), ("RecipientOrganization", "Branch", "Main Street 1;Springfield") })
                {
                    var choose = web.Controller<PrintReportTemplatesController>("TransferOuterSelectOrganization");
                    var fields = Party(web.Html(choose, choose.TransferOuterSelectOrganization(JsonConvert.SerializeObject(new { ObjectId = nodeId, Name = name, Location = location }), party)), party);
                    if (party == "HandingOverOrganization") form.HandingOverOrganization = fields; else form.RecipientOrganization = fields;
                }
                var preview = (PrintObjectPreviewViewModel)((ViewResult)web.Controller<PrintController>("PrintPreview").PrintPreview(form)).Model;
                Assert.Contains("<p>" + office + "</p><p>" + laptop + ": INV-7</p>", preview.Html);
                Assert.Contains("<p>From Main Square 5</p><p>From Capital</p><p>To Main Street 1</p><p>To Springfield</p>", preview.Html);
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
