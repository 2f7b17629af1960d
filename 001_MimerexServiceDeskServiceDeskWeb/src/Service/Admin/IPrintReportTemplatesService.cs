/*
 * Declares the data sources a print report template draws on: the template list, the document
 * folders for a person, enabled sequences and transfer confirm types. Four lookups return a
 * PrintTemplateTransferObject for the handing-over or receiving side, as a person or an
 * organization. Only the person variants also take the logged-on person's id. Two methods build an
 * XmlDocument, one from node ids and one from plain user fields.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM.AssetsManagement.PrintReport;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;
using System.Collections.Generic;
using System.Xml;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Admin
{
    public interface IPrintReportTemplatesService
    {
        IEnumerable<PrintReportTemplateInfo> GetPrintReportTemplateList();
        IEnumerable<DocumentFolder> GetDocumentFolderListForPerson(int personId);
        IEnumerable<SequenceInfo> GetEnabledSequenceInfoList();
        /// <summary>
        /// The ids arrive as one string rather than a collection, so the caller joins them before
        /// the call.
        /// </summary>
        IEnumerable<TransferConfirmType> GetTransferConfirmTypeList(string transferConfirmTypeIds);
        PrintTemplateTransferObject GetHandingOverPerson(int loggedOnPersonId, int objectNodeId);
        PrintTemplateTransferObject GetRecipientPerson(int loggedOnPersonId, int objectNodeId);
        PrintTemplateTransferObject GetHandingOverOrganization(int objectNodeId);
        PrintTemplateTransferObject GetRecipientOrganization(int objectNodeId);
        /// <summary>
        /// nodeIds is also a single string, flags is a plain int, and rootNode is the enum nested
        /// in PrintReportTemplateInfo.
        /// </summary>
        XmlDocument GetXmlNodeTreeData(string nodeIds, int flags, PrintReportTemplateInfo.PrintTemplateRootNodeType rootNode);
        XmlDocument GetXmlNonDbUserData(string name, string personalNumber, string location);
    }
}
