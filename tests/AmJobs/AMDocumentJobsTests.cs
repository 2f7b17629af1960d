using System;
using System.Web.Mvc;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using Mimerex.Tests.Web;
using Newtonsoft.Json;
using Xunit;

namespace Mimerex.Tests.AmJobs
{
    /// <summary>
    /// Asset management documents in their folders (Controllers/Admin/DocumentFolderController,
    /// Controllers/AM/AMDocumentController, AMDocumentsController).
    /// </summary>
    public class AMDocumentJobsTests
    {
        [Fact]
        public void DocumentIsCreatedInAFolderOfItsWritersLinkedToObjectsAndUnlinked()
        {
            using (var db = AmRows.Open())
            {
                string login = AmRows.Person(db, "docwriter");
                int personId = AmRows.PersonId(db, login);
                string folderName = AmRows.Unique("Contracts");
                int printer = AmRows.Node(db, "Printer"), scanner = AmRows.Node(db, "Scanner");
                using (var web = new WebRequest())
                {
                    Assert.IsType<JsonResult>(web.Controller<DocumentFolderController>("Edit").Edit(new EditDocumentFolderViewModel { Name = folderName, Objects = true }));
                    int folder = db.QuerySingle<int>("select id from DocumentFolder where Name = @folderName", new { folderName });
                    Assert.IsType<JsonResult>(web.Controller<DocumentFolderController>("EditFolderRight").EditFolderRight(new EditDocumentFolderRightViewModel
                        { DocumentFolderId = folder, MemberId = personId, IsPerson = true, CanRead = true, CanModify = true, CanDelete = true }));
                    var folders = web.Controller<DocumentFolderController>("EditFolderRight");
                    Assert.Contains(folderName, web.Html(folders, folders.EditFolderRight(folder, null)));
                    Assert.Contains(folderName, web.Html(folders, folders.FolderRights(folder)));
                    var list = web.Controller<DocumentFoldersController>("Index");
                    Assert.Contains(folderName, web.Html(list, list.Index()));
                }

                using (var web = new WebRequest(login))
                {
                    int folder = db.QuerySingle<int>("select id from DocumentFolder where Name = @folderName", new { folderName });
                    var edit = web.Controller<AMDocumentController>("Edit");
                    Assert.Contains(">General document</option>", web.Html(edit, edit.Edit("")));
                    Assert.Contains(Localization.FillAtLeastOneField, web.Html(edit, edit.Edit(new DocumentEditViewModel { Type = 3, DocumentFolder = folder, Attachments = new AttachmentsModel(Guid.NewGuid()) })));
                    string name = AmRows.Unique("Lease");
                    var created = (RedirectToRouteResult)web.Controller<AMDocumentController>("Edit").Edit(new DocumentEditViewModel
                        { Name = name, IdNumber = "L-1", Type = 3, DocumentFolder = folder, Objects = printer.ToString(), Attachments = new AttachmentsModel(Guid.NewGuid()) });
                    int documentId = (int)created.RouteValues["data"];
                    var list = web.Controller<AMDocumentsController>();
                    Assert.Contains(name, web.Html(list, list.Index()));
                    var detail = web.Controller<AMDocumentController>("GetDetailContent");
                    Assert.Contains("L-1 " + name, web.Html(detail, detail.GetDetailHeader(documentId)));
                    Assert.Contains(folderName, web.Html(detail, detail.GetDetailContent(documentId)));

                    var linked = web.Controller<AMDocumentController>("LinkDocument").LinkDocument(new LinkDocumentViewModel
                        { DocumentId = documentId, AddDocumentType = AddDocumentType.Object, ObjectIdsJson = JsonConvert.SerializeObject(new[] { scanner }) });
                    Assert.IsType<JsonResult>(linked);
                    Assert.Equal(new[] { printer, scanner }, db.Query<int>("select lintNodeId from NodeDocument where AMDocumentId = @documentId and RemovedDate is null order by lintNodeId", new { documentId }));
                    // The objects tab's rows carry the object each stands for, which its Remove object posts (objectIds).
                    Assert.Contains("&quot;NodeId&quot;:" + printer, web.Html(detail, detail.GetDetailContent(documentId, "objects")));
                    var objectDetail = web.Controller<ObjectController>("GetDetailContent");
                    Assert.Contains("General document", web.Html(objectDetail, objectDetail.GetDetailContent(scanner, "diary")));

                    web.Controller<AMDocumentController>("DeleteObject").DeleteObject(documentId, new[] { printer });
                    Assert.Equal(new[] { scanner }, db.Query<int>("select lintNodeId from NodeDocument where AMDocumentId = @documentId and RemovedDate is null", new { documentId }));
                }
            }
        }
    }
}
