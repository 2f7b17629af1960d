/*
 * Picks the localized success texts shown after a protocol is printed or sent, based on how the
 * transfer is confirmed.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class PrintSuccessfulViewModel
    {
        public string Headline { get; set; }
        public string Description { get; set; }

        public PrintSuccessfulViewModel(Models.AM.Objects.ObjectsPrintModel.TransferConfirmType transferConfirmType)
        {
            switch (transferConfirmType)
            {
                case Models.AM.Objects.ObjectsPrintModel.TransferConfirmType.Web:
                    Headline = Localization.ProtocolWasSuccessfulySendForSigning;
                    break;
                case Models.AM.Objects.ObjectsPrintModel.TransferConfirmType.ElectronicPen:
                    Headline = Localization.ProtocolWasSuccessfullySaved;
                    break;
                // Paper and any unlisted value share these texts; only this branch sets
                // Description, which otherwise stays null.
                case Models.AM.Objects.ObjectsPrintModel.TransferConfirmType.Paper:
                default:
                    Headline = Localization.PrintTemplateIsReady;
                    Description = Localization.DocumentInPdfWasDownloaded;
                    break;
            }
        }
    }
}
