/*
 * Declares the object printing steps. AssemblePrintReport takes an ObjectsPrintModel and returns a
 * tuple of a string and a PrintPreviewXmlInfo. HtmlToPdfConverter produces a MemoryStream from a
 * GeneratePdfModel. Two helpers give the next value of a sequence, returned as a string although
 * the sequence id is an int, and the last confirm type a person used, typed as the enum nested in
 * ObjectsPrintModel.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Helpers;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.HardwareCodex;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects;
using Dapper;
using Rebex.Net;
using System.Drawing.Imaging;
using System.IO;
using System.ServiceModel;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.General;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Admin;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service
{
    public interface IObjectPrintService
    {
        (string, PrintPreviewXmlInfo) AssemblePrintReport(ObjectsPrintModel printModel);
        MemoryStream HtmlToPdfConverter(GeneratePdfModel model);
        string GetNextSequenceValue(int sequenceId);
        ObjectsPrintModel.TransferConfirmType GetLastUsedConfirmType(int personId);
    }
}
