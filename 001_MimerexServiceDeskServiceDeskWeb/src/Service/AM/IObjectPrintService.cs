/*
 * Declares print support. It assembles a report into a template name and PrintPreviewXmlInfo
 * tuple, and turns a GeneratePdfModel into a MemoryStream. It also returns the next sequence value
 * and a person's last confirm type.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects;
using System.IO;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM
{
    public interface IObjectPrintService
    {
        (string templateName, PrintPreviewXmlInfo ppXmlInfo) AssemblePrintReport(ObjectsPrintModel printModel);

        MemoryStream HtmlToPdfConverter(GeneratePdfModel model);

        string GetNextSequenceValue(int sequenceId);

        ObjectsPrintModel.TransferConfirmType GetLastUsedConfirmType(int personId);
    }
}
