/*
 * Runs the print workflow for AM objects: it shows the print options dialog, turns the posted
 * options into an HTML preview from the chosen report template, converts that preview to a PDF and
 * sends a handover message, and streams stored PDF documents back to the browser. Requests move
 * from Index to PrintPreview (posted print model), then to GeneratePdf, which returns the model's
 * GeneratedDocumentId. GetFile looks up a stored document by its AM document id. The three
 * injected services are held in read-only fields and shared by all actions.
 */
using System;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Newtonsoft.Json;
using Db = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM
{
    /// <summary>
    /// Declared on the class, so this access check applies to every action below.
    /// </summary>
    [AccessAuthorize(Roles = "AnyAMRole", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]

    public class PrintController : Infrastructure.Controller
    {
        private readonly IObjectPrintService objectPrintService;
        private readonly IElectronicHandoverService electronicHandoverService;
        private readonly IDocumentRepository documentRepository;

        public PrintController(IObjectPrintService objectPrintService, IElectronicHandoverService electronicHandoverService, IDocumentRepository documentRepository) : base(SiteIds.Objects, AppIds.AM)
        {
            this.objectPrintService = objectPrintService;
            this.electronicHandoverService = electronicHandoverService;
            this.documentRepository = documentRepository;
        }

        public ActionResult Index(string ids, bool isPopup)
        {
            var model = new ObjectsPrintModel(objectPrintService, ids, isPopup);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/print");
            // The options dialog offers only the OK submit command.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            return PartialView("~/Views/AM/Print/_Print.cshtml", model);
        }

        [HttpPost]
        public ActionResult PrintPreview(ObjectsPrintModel printModel)
        {
            //Place here the logic for actions that should happen AFTER the preview button is pressed
            printModel.SelectedPrintReportTemplate = JsonConvert.DeserializeObject<PrintReportTemplateInfo>(printModel.PrintReportTemplateInfoData);

            // These profile and numbering steps run before AssemblePrintReport, which receives the
            // same model.
            printModel.SaveLastSelectedPrintReportTemplateIdToProfile();
            printModel.SaveLastSelectedDocumentFolderId();
            printModel.GenerateDocumentNumber(this.objectPrintService);

            // Only TransferInner and TransferInnerSummary templates keep the posted
            // GenerateNewDocument value; for example, any other template type with
            // GenerateNewDocument posted as true is reset to false here.
            if (printModel.SelectedPrintReportTemplate.Type != PrintReportTemplateInfo.PrintTemplateType.TransferInner &&
                printModel.SelectedPrintReportTemplate.Type != PrintReportTemplateInfo.PrintTemplateType.TransferInnerSummary)
            {
                printModel.GenerateNewDocument = false;
            }

            var model = new PrintObjectPreviewViewModel(printModel);
            (model.Html, model.XmlInfo) = this.objectPrintService.AssemblePrintReport(printModel);
            // IndexOf returns -1 when there is no closing head tag, and the check below also skips
            // position 0, so in those cases the HTML is left unchanged.
            int headIndex = model.Html.IndexOf("</head>");

            if (headIndex > 0)
            {
                // The link is inserted just before the closing head tag, so the preview HTML loads
                // the print-preview iframe stylesheet.
                model.Html = model.Html.Insert(headIndex, " <link href='" + Url.Content("~/Content/scss/components/print-preview-iframe.scss") + "' rel='stylesheet'> ");
            }

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/print/preview");
            // The view model's TransferConfirmType is passed along to choose the preview page's
            // commands.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ObjectPrintPreview, model.TransferConfirmType);

            return View("~/Views/AM/Print/PrintPreview.cshtml", model);
        }

        [HttpPost]
        public ActionResult GeneratePdf(GeneratePdfModel model)
        {
            // The creator is always taken from the current principal and overwrites any posted
            // CreatorId before conversion.
            model.CreatorId = PersonPrincipal.CurrentPersonId;
            objectPrintService.HtmlToPdfConverter(model);

            // The message is sent after conversion and uses the same model.
            electronicHandoverService.SendMessage(model);

            return Json(model.GeneratedDocumentId);
        }

        [HttpGet]
        public FileResult GetFile(int documentId)
        {
            // Matches documentId against the AMDocumentId column and keeps only documents the
            // current user has access to. A missing document and one without access both lead to
            // the 404 below.
            var document = documentRepository
                .GetDocumentsByColumnName(nameof(Db.tDocument.AMDocumentId), documentId)
                .Where(x => x.HaveAccess())
                .FirstOrDefault();

            if(document == null) throw new CustomHttpException(HttpStatusCode.NotFound, string.Format(Localization.DocumentDoesntExist, documentId));

            // The content type is always PDF, whatever the stored bytes hold.
            string contentType = "application/pdf";

            // to show pdf in popup
            Response.AppendHeader("Content-Disposition", "inline; " + (document.sDocument + ".pdf").HttpHeaderFilename(Request));

            // The stored bytes in oDocument are returned as the response body.
            return File(document.oDocument, contentType);
        }

        public ActionResult GeneratePdfLoadingScreen()
        {
            return PartialView("~/Views/AM/Print/_GeneratePdfLoading.cshtml");
        }

        public ActionResult PrintSuccessful(ObjectsPrintModel.TransferConfirmType transferConfirmType)
        {
            // The confirm type bound from the request is passed unchanged to the success view
            // model.
            return View("~/Views/AM/Print/PrintSuccessful.cshtml", new PrintSuccessfulViewModel(transferConfirmType));
        }

        public ActionResult Signature()
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/print/sign");
            return PartialView("~/Views/AM/Print/_Signature.cshtml");
        }
    }
}
