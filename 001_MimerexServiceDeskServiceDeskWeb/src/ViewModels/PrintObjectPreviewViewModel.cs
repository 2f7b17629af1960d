/*
 * Copies what a print preview needs from an ObjectsPrintModel: the selected template's name and
 * type, the handing-over and receiving parties, the folder and the object ids. Html and XmlInfo
 * are not set by the constructor and stay null until assigned.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects;
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class PrintObjectPreviewViewModel
    {
        public string Html { get; set; }

        public bool GenerateNewDocument { get; set; }

        public string Name { get; set; }

        public PrintReportTemplateInfo.PrintTemplateType PrintTemplateType { get; set; }

        public ObjectsPrintModel.TransferConfirmType TransferConfirmType { get; set; }
        
        public int SourceObjectId { get; set; }

        public int DestinationObjectId { get; set; }

        public PrintPreviewXmlInfo XmlInfo { get; set; }

        public int DocumentFolderId { get; set; }

        public string ObjectIds { get; set; }

        public PrintTemplateTransferObject HandingOverUser { get; set; }

        public PrintTemplateTransferObject RecipientUser { get; set; }
        public PrintObjectPreviewViewModel(ObjectsPrintModel printModel)
        {
            GenerateNewDocument = printModel.GenerateNewDocument;
            Name = printModel.SelectedPrintReportTemplate.Name;
            PrintTemplateType = printModel.SelectedPrintReportTemplate.Type;
            // Only TransferInner and TransferInnerSummary templates keep the chosen confirm type;
            // every other template type is treated as Paper. The id is cast without a range check,
            // so an unknown number passes through as an unnamed enum value.
            TransferConfirmType = PrintTemplateType == PrintReportTemplateInfo.PrintTemplateType.TransferInner || PrintTemplateType == PrintReportTemplateInfo.PrintTemplateType.TransferInnerSummary
                                    ? (ObjectsPrintModel.TransferConfirmType)printModel.TransferConfirmTypeId : ObjectsPrintModel.TransferConfirmType.Paper;
            // Both parties must be present on the print model, because their ObjectId is read
            // here.
            SourceObjectId = printModel.HandingOverUser.ObjectId;
            DestinationObjectId = printModel.RecipientUser.ObjectId;
            DocumentFolderId = printModel.DocumentFolderId;
            ObjectIds = printModel.NodeIds;
            HandingOverUser = printModel.HandingOverUser;
            RecipientUser = printModel.RecipientUser;
        }
    }
}
