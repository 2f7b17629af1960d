using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Helpers;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.SessionState;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    /// <summary>
    /// Every action needs the SD or AM module unless it overrides authorization, as GetLogo does.
    /// </summary>
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
    public class DocumentController : Infrastructure.Controller
    {
        public DocumentController()
        : base(SiteIds.Tickets, AppIds.SD)
        {
        }

        /// <summary>
        /// Uploads new document and stores it on uploaded place.
        /// </summary>
        /// <remarks>For every uploaded file it returns two url for temporarry access and temporarry removal.</remarks>
        /// <param name="uniqueId">Unique identifier.</param>
        /// <param name="temporary">Is document temporary</param>
        /// <returns>Json result with urls to uploaded files.</returns>
        [HttpPost]
        public ActionResult Upload(Guid uniqueId, bool temporary)
        {
            var resultUrls = new List<string>();

            for (int i = 0; i < Request.Files.Count; i++)
            {
                var file = Request.Files.Get(i);
                if (AttachmentHelper.IsAttachmentTypeValid(file.FileName))
                {
                    // The maximum size is in kilobytes. A setting of 2048 allows at most 2,097,152
                    // bytes.
                    if (file.ContentLength > GetMaxFileSize() * 1024)
                    {
                        // An oversized file ends the request with an empty object. Files stored
                        // earlier in the loop stay in the temporary store.
                        return Json(new { });
                    }

                    // Each file gets a new document id under the caller's uniqueId. Both ids are
                    // needed to fetch or remove it.
                    var documentUId = DocumentsStore.GetStore().Add(uniqueId, WebTempStore.DocumentFromPostedFile(file), file.InputStream);

                    // The list gets two entries per accepted file, download URL first, then
                    // removal URL.
                    resultUrls.Add(Url.DefaultAction("Temporary", "Document", new { uniqueId = uniqueId, id = documentUId.ToString() }));
                    resultUrls.Add(Url.DefaultAction("RemoveTemporary", "Document", new { uniqueId = uniqueId, id = documentUId.ToString() }));
                }
                else
                {
                    // One file of a prohibited type rejects the whole request, with an empty URL
                    // list.
                    return Json(new { urls = new List<string>(), error = "errProhibited", message = AttachmentHelper.MakeForbiddentAttachmentsErrorMessage() });
                }
            }

            // Hack pro MVC, která neprochází response pro Ajax request zpracováním @using konstrukce aneb neuzavře using na konci context
            Response.AppendHeader("Content-type", "application/json");
            return Json(new { urls = resultUrls });
        }

        /// <summary>
        /// Uploads new document and stores it on uploaded place.
        /// </summary>
        /// <returns>Json result with urls to uploaded files.</returns>
        [HttpPost]
        public ActionResult UploadPrintReportTemplates()
        {
            // The counts decide below which combinations of files make a valid template.
            int reportFilesCount = 0, htmlFilesCount = 0, stiFilesCount = 0;
            string report = string.Empty, html = string.Empty;
            // All files of this upload share one new temporary-store key, which is read back later
            // to attach them to the template.
            var guidId = Guid.NewGuid();

            //Try save attachments to filestore
            for (int i = 0; i < Request.Files.Count; i++)
            {
                var file = Request.Files.Get(i);
                if (AttachmentHelper.IsAttachmentTypeValid(file.FileName))
                {
                    if (file.ContentLength > GetMaxFileSize() * 1024)
                    {
                        return Json(new { errorMessage = Localization.AttachmentIsTooBig });
                    }

                    DocumentsStore.GetStore().Add(guidId, WebTempStore.DocumentFromPostedFile(file), file.InputStream);
                    // Count the type of file
                    PrintReportTemplate.CountRequiredFiles(file.FileName, ref reportFilesCount, ref htmlFilesCount, ref stiFilesCount);
                    // Only .rep and .htm/.html files set a name. If several do, the last one wins.
                    switch (Path.GetExtension(file.FileName).ToLower())
                    {
                        case ".rep":
                            report = Path.GetFileNameWithoutExtension(file.FileName);
                            break;
                        case ".htm":
                        case ".html":
                            html = Path.GetFileNameWithoutExtension(file.FileName);
                            break;
                    }
                }
                else
                {
                    return Json(new { errorMessage = AttachmentHelper.MakeForbiddentAttachmentsErrorMessage() });
                }
            }

            // If name ifo not set, try to use other one
            if (string.IsNullOrEmpty(report))
            {
                // Without a .rep file, the template is named after the HTML file.
                report = html;
            }

            // Two sets are accepted: exactly one report, one HTML and one sti file, or a single
            // HTML file with no report or sti file. Anything else, including duplicates, is
            // refused.
            if ((reportFilesCount != 1 || htmlFilesCount != 1 || stiFilesCount != 1) && (reportFilesCount != 0 || htmlFilesCount != 1 || stiFilesCount != 0))
            {
                // If one necessary file of type is missing or has too much, return error
                return Json(new { errorMessage = Localization.CantCreatePrintReportTemplateBecauseOfFiles });
            }
            else
            {
                //Create actual PrintTemplate 
                int printTemplateId = 0;

                using (var scope = ConnectionScope.Get())
                {
                    try
                    {
                        // The insert runs in a transaction, so a failure below rolls back the new
                        // template row.
                        scope.BeginTransaction();

                        var printTemplate = new PrintReportTemplate { Name = report, LastModified = DateTime.UtcNow, LastModifiedByPersonId = PersonPrincipal.CurrentPersonId };
                        var i = 2;
                        // Names are made unique by suffix: "Invoice", then "Invoice 2", "Invoice
                        // 3", and so on until no other template uses the name.
                        while (printTemplate.IsAnotherTemplateUsingMyName())
                        {
                            printTemplate.Name = string.Format($"{report} {i}");
                            i++;
                        }
                        scope.Connection.Insert(printTemplate, scope.Transaction);

                        // The id is read after Insert, which fills in the key generated by the
                        // database.
                        printTemplateId = printTemplate.id;
                        foreach (var file in DocumentsStore.GetStore().GetFiles(guidId).Values)
                        {
                            file.SaveAttachments(tAct.HtmlObjectType.PrintTemplate, printTemplate.id);
                        }
                        scope.CommitTransaction();
                    }
                    catch (Exception)
                    {
                        scope.RollbackTransaction();
                        // The exception is rethrown after rollback, keeping its stack trace.
                        throw;
                    }
                }
                return Json(new { url = Url.DefaultAction("Edit", "PrintReportTemplate", new { id = printTemplateId }), id = printTemplateId });
            }
        }

        /// <summary>
        /// Temporarry get document from the server.
        /// </summary>
        /// <remarks>Unique identifier is used for temporarry storage.</remarks>
        /// <param name="id">Unique identifier for document.</param>
        /// <param name="uniqueId">Unique identifier for temporarry store.</param>
        /// <returns>Document with given id.</returns>
        public ActionResult Temporary(Guid id, Guid uniqueId)
        {
            try
            {
                // Any failure, such as an unknown store or document id, is reported as 404 by the
                // catch below.
                var document = DocumentsStore.GetStore().Get(uniqueId, id);
                var streamedFileContent = new FileStreamResult(document.GetStream(), document.sDocumentContentType);

                // attachment makes the browser download the file instead of displaying it.
                Response.AppendHeader("Content-Disposition",
                                              "attachment; " + HttpUtil.HttpHeaderFilename(document.sDocument, Request));

                return streamedFileContent;
            }
            catch (Exception)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound, string.Format(Localization.DocumentDoesntExist, id));
            }
        }

        /// <summary>
        /// Removes document from temporarry document storage.
        /// </summary>
        /// <remarks>Unique identifier is used for temporarry storage.</remarks>
        /// <param name="id">Unique identifier for document.</param>
        /// <param name="uniqueId">Unique identifier for temporarry store.</param>
        public ActionResult RemoveTemporary(Guid id, Guid uniqueId)
        {
            try
            {
                var result = DocumentsStore.GetStore().Remove(uniqueId, id);

                return result ? new EmptyResult() : null;
            }
            catch (Exception)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound, string.Format(Localization.DocumentDoesntExist, id));
            }
        }

        /// <summary>
        /// Get document from server storage.
        /// </summary>
        /// <param name="id">Document id.</param>
        /// <param name="download">Should set Content-Disposition? For IE10 uses document url for PDF preview.</param>
        /// <param name="tenantId">Pokud je předán větší než nula, tak požaduji dokument z konkrétního tenanta (nutné správcovské oprávnění)</param>
        /// <returns>Document file with content type equal to the MIME content type of requested document.</returns>
        [HttpGet]
        public ActionResult Get(int id, int tenantId = -1, bool download = true)
        {
            // A tenantId above zero reads from that tenant. The default -1 and 0 both read from
            // the current one.
            var document = tenantId > 0 ? tDocument.GetFromTenant(id, tenantId) : tDocument.Get(id);

            if (document == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound, string.Format(Localization.DocumentDoesntExist, id));
            }

            // Permission check access
            if (!document.HaveAccess())
            {
                throw new CustomHttpException(HttpStatusCode.NotFound, string.Format(Localization.DocumentDoesntExist, id));
            }

            // With download false, no Content-Disposition is sent, so the browser may show the
            // file inline, e.g. a PDF preview.
            if (download == true)
            {
                Response.AddHeader("Content-Disposition", "attachment; " + HttpUtil.HttpHeaderFilename(document.sDocument, Request));
            }

            // URL-Documents
            if (document.oDocument == null)
            {
                // Documents stored as a URL have no content in the record and are read from the
                // file path in Url.
                document.oDocument = System.IO.File.ReadAllBytes(document.Url);
            }

            if (string.IsNullOrEmpty(document.sDocumentContentType))
            {
                // fix for "dot" stored in area which cases .net framework to download it rather than show as plain text
                document.sDocumentContentType = System.Web.MimeMapping.GetMimeMapping(document.sDocument);
            }

            // Octet-stream is the last fallback when neither the record nor the file name yields a
            // content type.
            return new FileContentResult(document.oDocument, string.IsNullOrEmpty(document.sDocumentContentType) ? "application/octet-stream" : document.sDocumentContentType);
        }

        /// <summary>
        /// Get document from server storage.
        /// </summary>
        /// <returns>Document file with content type equal to the MIME content type of requested document.</returns>
        [OverrideAuthorization, AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM, ForbiddenRoles = "")]
        [HttpGet, OutputCache(Duration = Int32.MaxValue, Location = System.Web.UI.OutputCacheLocation.Client, VaryByParam = "*")]
        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public ActionResult GetLogo()
        {
            // The logo id comes from a database setting. No per-document access check is made
            // here.
            int documentId = (int)DbProperty.WebApp_CompanyLogo_BackgroundImageDocumentId;
            var document = tDocument.Get(documentId);

            if (document == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound, string.Format(Localization.DocumentDoesntExist, documentId));
            }

            if (document.oDocument == null)
            {
                document.oDocument = System.IO.File.ReadAllBytes(document.Url);
            }

            return new FileContentResult(document.oDocument, string.IsNullOrEmpty(document.sDocumentContentType) ? "application/octet-stream" : document.sDocumentContentType);
        }

        /// <summary>
        /// Remove document from server storage.
        /// </summary>
        /// <param name="id">Document id.</param>
        /// <returns>No content result.</returns>
        public ActionResult Remove(int id)
        {
            // Load document
            var document = tDocument.Get(id);

            // Document does not exist
            if (document == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound, string.Format(Localization.DocumentDoesntExist, id));
            }

            // Permission check access
            if (!document.HaveAccess())
            {
                throw new CustomHttpException(HttpStatusCode.NotFound, string.Format(Localization.DocumentDoesntExist, id));
            }

            tDocument.Remove(document);

            return new EmptyResult();
        }

        /// <summary>
        /// Copies all attachments of KB article to temporary uploaded file(s).
        /// </summary>
        /// <param name="uniqueId">Unique identifier.</param>
        /// <param name="articleId">Unique identifier for knowledge base article.</param>
        /// <param name="picturesAsAttachment">if option "Save pictures as attachments" set to true.</param>
        /// <returns>Json result with urls to uploaded files.</returns>
        public ActionResult CopyFromKBArticle(Guid uniqueId, int articleId, bool picturesAsAttachment)
        {
            // Select is lazy, so the URLs are built when Json serializes the result.
            // CopyFromArticle itself runs now, for every attachment.
            var urlResult = DocumentsStore.GetStore().CopyFromArticle(uniqueId, articleId, picturesAsAttachment).Select(sd =>
            {
                return new
                {
                    name = sd.Value.sDocument,
                    autoUpload = !string.IsNullOrEmpty(sd.Value.Url),
                    url = sd.Value.Url,
                    size = sd.Value.oDocument.Length,
                    showLink = Url.DefaultAction("Temporary", "Document", new { uniqueId = uniqueId, id = sd.Key.ToString() }),
                    deleteUrl = Url.DefaultAction("RemoveTemporary", "Document", new { uniqueId = uniqueId, id = sd.Key.ToString() })
                };
            });
            // This filter only shapes the reply. Attachments of prohibited types were already
            // copied into the temporary store.
            urlResult = urlResult.Where(a => AttachmentHelper.IsAttachmentTypeValid(a.name));

            return Json(urlResult, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Zda má předaný KB článek přílohu se zakázanou koncovkou.
        /// </summary>
        public ActionResult HasKBArticleProhibitedAttachment(Guid uniqueId, int articleId)
        {
            using (var scope = ConnectionScope.Get())
            {
                string sql = @"SELECT sDocument FROM tDocument WHERE liDocumentArticleId=@articleId";
                // All attachment names of the article are checked together. One prohibited name
                // sets the flag.
                if (AttachmentHelper.AreAllAttachmentsValid(scope.Connection.Query<string>(sql, new { articleId }, scope.Transaction))) //pokud jsou všechny povolené, nastavím flag na false
                {
                    return Json(new { hasProhibited = false, message = "" }, JsonRequestBehavior.AllowGet); //nejsou zakázané
                }
                else
                {
                    return Json(new { hasProhibited = true, message = AttachmentHelper.MakeForbiddentAttachmentsErrorMessage() }, JsonRequestBehavior.AllowGet); //jsou zakázané
                }
            }
        }

        /// <summary>
        /// Uploads new images and stores it on uploaded place.
        /// </summary>
        /// <remarks>For every uploaded image it returns url for temporarry access.</remarks>
        /// <param name="uniqueId">Unique identifier.</param>
        /// <param name="temporary">Is document temporary</param>
        /// <returns>Json result with urls to uploaded images.</returns>
        [HttpPost]
        public ActionResult UploadImage(Guid uniqueId, bool temporary)
        {
            var resultUrls = new List<string>();

            var file = Request.Files.Get(0);
            // A name without a dot is checked as if it ended in .png, e.g. "clipboard" is checked
            // as "clipboard.png".
            if (AttachmentHelper.IsAttachmentTypeValid(file.FileName.LastIndexOf(".") == -1 ? file.FileName + ".png" : file.FileName))
            {
                if (file.ContentLength > GetMaxFileSize() * 1024)
                {
                    return Json(new { });
                }

                var doc = WebTempStore.DocumentFromPostedFile(file);
                // The stored name gets the same .png suffix, so the saved name matches the name
                // that was checked.
                if (!doc.sDocument.Contains(".")) doc.sDocument += ".png";
                var documentUId = DocumentsStore.GetStore().Add(uniqueId, doc, file.InputStream);

                resultUrls.Add(Url.DefaultAction("Temporary", "Document", new { uniqueId = uniqueId, id = documentUId.ToString() }));

                try
                {
                    // Image.FromStream throws ArgumentException for data that is not an image. The
                    // document is already in the temporary store at this point.
                    if ((Bitmap)Image.FromStream(file.InputStream) == null)
                    {
                        SetStatusCode(HttpStatusCode.BadRequest);
                        return Json(new { error = new { message = "Uploaded file is not image." } });
                    }
                }
                catch (ArgumentException) // the file is not an image
                {
                    SetStatusCode(HttpStatusCode.BadRequest);
                    return Json(new { error = new { message = "Uploaded file is not image." } });
                }
            }
            else
            {
                SetStatusCode(HttpStatusCode.BadRequest);
                return Json(new { error = new { message = AttachmentHelper.MakeForbiddentAttachmentsErrorMessage() } });
            }

            if (resultUrls.Any())
            {
                return Json(new { result = new { url = resultUrls.First() } });
            }

            SetStatusCode(HttpStatusCode.BadRequest);
            return Json(new { error = new { message = "An image has not been attached." } });
        }

        /// <summary>
        /// Insert existing documents
        /// </summary>
        /// <param name="uniqueUploadId">Unique identifier.</param>
        /// <param name="documentIds">List of IDs for inserted documents.</param>
        /// <returns>Json result with documentId and urls to uploaded images.</returns>
        [HttpPost]
        public ActionResult InsertExistingDocuments(Guid uniqueUploadId, int[] documentIds)
        {
            var result = new Dictionary<int, string>();
            // One document without access ends the request with 401, and copies made for earlier
            // ids remain. A repeated id makes Dictionary.Add throw.
            foreach (var documentId in documentIds)
            {
                var doc = tDocument.Get(documentId);
                if (!doc.HaveAccess())
                {
                    return new HttpUnauthorizedResult();
                }

                // Copy returns new temporary ids mapped to documents. Only the first one is used
                // for the URL.
                var docUId = DocumentsStore.GetStore().Copy(uniqueUploadId, documentId).FirstOrDefault();
                result.Add(documentId, Url.DefaultAction("Temporary", "Document", new { id = docUId.Key.ToString(), uniqueId = uniqueUploadId }));
            }

            // The dictionary is sent as a list of Key/Value pairs: the original document id and
            // the temporary URL.
            return Json(new { documents = result.ToList() });
        }

        /// <summary>
        /// Prepare Modal With Image.
        /// </summary>
        /// <param name="DocumentId">ID image (tDocument)</param>
        /// <returns>PartialViewResult</returns>
        public ActionResult ModalImage(int DocumentId)
        {
            // Load document
            var document = tDocument.Get(DocumentId);
            // Document does not exist
            if (document == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound, string.Format(Localization.DocumentDoesntExist, DocumentId));
            }
            // Permission check access
            if (!document.HaveAccess())
            {
                throw new CustomHttpException(HttpStatusCode.NotFound, string.Format(Localization.DocumentDoesntExist, DocumentId));
            }
            return PartialView("_ModalImage", document);
        }

        /// <summary>
        /// Cretae Thumbnait Image for PW knowledge forum of desk.
        /// </summary>
        /// <param name="id">Id Image.</param>
        /// <param name="width">width Image</param>
        /// <param name="height">heigh Image</param>
        public void GetImageThumbnail(int id, int width, int height)
        {
            // Load document
            var document = tDocument.Get(id);

            // Document does not exist
            if (document == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound, string.Format(Localization.DocumentDoesntExist, id));
            }
            // Permission check access
            if (!document.HaveAccess())
            {
                throw new CustomHttpException(HttpStatusCode.NotFound, string.Format(Localization.DocumentDoesntExist, id));
            }

            // width and height must be positive. The image is cropped around its centre to the
            // target aspect ratio, then resized.
            var targetAspectRatio = (double)width / (double)height;
            var image = new WebImage(document.oDocument ?? System.IO.File.ReadAllBytes(document.Url));
            var currentAspectRatio = (double)image.Width / (double)image.Height;

            if (currentAspectRatio < targetAspectRatio)
            {
                // Taller than the target, e.g. 400×800 for 100×100: newHeight is 400, and 200 rows
                // are cut from the top and 200 from the bottom.
                var newHeight = (int)((double)image.Width / targetAspectRatio);
                var cropHeight = image.Height - newHeight;
                image.Crop(cropHeight / 2, 0, cropHeight / 2, 0);
            }
            else if (currentAspectRatio > targetAspectRatio)
            {
                // Wider than the target, e.g. 800×400 for 100×100: newWidth is 400, and 200
                // columns are cut from each side. An odd difference leaves one extra pixel.
                var newWidth = (int)(targetAspectRatio * (double)image.Height);
                var cropWidth = image.Width - newWidth;
                image.Crop(0, cropWidth / 2, 0, cropWidth / 2);
            }

            // The image is resized to (width+1)×(height+1), then the top row and left column are
            // cut, leaving exactly width×height. Write sends it straight to the response, so the
            // action returns nothing.
            image
            .Resize(width + 1, height + 1, true, false)
            .Crop(1, 1, 0, 0)
            .Write();
        }
    }
}
