/*
 * Handles printing of objects in the AM module. Index opens the print dialog for the given ids,
 * and PrintPreview takes the posted dialog model, sets its template and document number, and
 * renders the assembled report. GeneratePdf then turns the posted model into a PDF download. The
 * two injected services do the real work, while the controller orders the calls and sets help
 * links and navigation commands.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Newtonsoft.Json;
using System.IO;
using System.Linq;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    [AccessAuthorize(Roles = "AnyAMRole",
        RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]

    public class PrintController : Infrastructure.Controller
    {
        private readonly IObjectPrintService objectPrintService;
        private readonly IElectronicHandoverService electronicHandoverService;
        
        public PrintController(IObjectPrintService objectPrintService, IElectronicHandoverService electronicHandoverService)
            : base(SiteIds.Objects, AppIds.AM)
        {
            this.objectPrintService = objectPrintService;
            this.electronicHandoverService = electronicHandoverService;
        }

        public ActionResult Index(string ids, bool isPopup)
        {
            var printModel = new ObjectsPrintModel(objectPrintService, ids, isPopup);

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/print");
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);

            return PartialView("~/Views/AM/Print/_Print.cshtml", printModel);
        }

        [HttpPost]
        public ActionResult PrintPreview(ObjectsPrintModel printModel)
        {
            // The selected template arrives as a JSON string and is deserialized first, because
            // the type check below reads SelectedPrintReportTemplate.
            printModel.SelectedPrintReportTemplate = JsonConvert.DeserializeObject<PrintReportTemplateInfo>(printModel.PrintReportTemplateInfoData);
            printModel.SaveLastSelectedPrintReportTemplateIdToProfile();
            printModel.GenerateDocumentNumber(objectPrintService);

            // Only the TransferInner and TransferInnerSummary template types keep the posted
            // GenerateNewDocument value; for every other type the flag is forced to false before
            // the report is assembled.
            if(printModel.SelectedPrintReportTemplate.Type != PrintReportTemplateInfo.PrintTemplateType.TransferInner
                && printModel.SelectedPrintReportTemplate.Type != PrintReportTemplateInfo.PrintTemplateType.TransferInnerSummary)
            {
                printModel.GenerateNewDocument = false;
            }

            var entity = new PrintObjectPreviewViewModel(printModel);
            (entity.Html, entity.XmlInfo) = objectPrintService.AssemblePrintReport(printModel);

            // The preview stylesheet link is inserted just before the closing head tag. IndexOf
            // returns -1 when the tag is absent, and the > 0 test then leaves the HTML unchanged.
            var index = entity.Html.IndexOf("</head>");
            if (index > 0)
            {
                entity.Html = entity.Html.Insert(index, " <link href='" + Url.Content("~/Content/scss/components/print-preview-iframe.scss") + "' rel='stylesheet'> ");
            }

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/print/preview");
            // The navigation buttons are chosen by the preview's transfer confirmation type.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ObjectPrintPreview, entity.TransferConfirmType);

            return View("~/Views/AM/Print/PrintPreview.cshtml", entity);
        }

        [HttpPost]
        public FileResult GeneratePdf(GeneratePdfModel model)
        {
            // CreatorId is overwritten with the signed-in person before conversion and sending, so
            // any posted value is ignored.
            model.CreatorId = PersonPrincipal.CurrentPersonId;
            var pdfContent = objectPrintService.HtmlToPdfConverter(model);

            // The message is sent after the PDF is built and before the file is returned, so an
            // exception here means no download.
            electronicHandoverService.SendMessage(model);

            // The download is named after the posted DocumentNumber; for example, 123 gives
            // 123.pdf.
            return File(pdfContent.ToArray(), "application/pdf", $"{model.DocumentNumber}.pdf");
        }

        public ActionResult GeneratePdfLoadingScreen()
        {
            return PartialView("~/Views/AM/Print/_GeneratePdfLoading.cshtml");
        }

        public ActionResult PrintSuccessful(ObjectsPrintModel.TransferConfirmType transferConfirmType)
        {
            return View("~/Views/AM/Print/PrintSuccessful.cshtml", new PrintSuccessfulViewModel(transferConfirmType));
        }

        public ActionResult Signature()
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/print/sign");

            return PartialView("~/Views/AM/Print/_Signature.cshtml");
        }
    }
}
