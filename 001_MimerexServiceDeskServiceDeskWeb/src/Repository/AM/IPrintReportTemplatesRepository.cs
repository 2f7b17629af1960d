/*
 * Declares the data access contract behind print-report templates. It lists templates, enabled
 * sequences and transfer confirm types, and resolves the handing-over, recipient and original
 * parties of an object node into PrintTemplateTransferObject values. It also builds XmlDocument
 * data either for a node tree or for a user given only by name, personal number and location.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using System.Collections.Generic;
using System.Xml;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface IPrintReportTemplatesRepository
    {
        IEnumerable<PrintReportTemplateInfo> GetPrintReportTemplateList();

        IEnumerable<Models.Database.DocumentFolder> GetDocumentFolderListForPerson(int personId, DocumentsViewModel.DocumentFolders documentFolders);

        IEnumerable<SequenceInfo> GetEnabledSequenceInfoList();

        /// <summary>
        /// Takes several ids in one string, so the caller decides how they are joined.
        /// </summary>
        IEnumerable<TransferConfirmType> GetTransferConfirmTypeList(string transferConfirmTypeIds);

        /// <summary>
        /// The logged-on person's node id is nullable, so a caller without a node can still use
        /// this call; GetRecipientPerson takes the same arguments.
        /// </summary>
        PrintTemplateTransferObject GetHandingOverPerson(int loggedOnPersonId, int? loggedOnPersonNodeId, int objectNodeId);

        PrintTemplateTransferObject GetRecipientPerson(int loggedOnPersonId, int? loggedOnPersonNodeId, int objectNodeId);

        PrintTemplateTransferObject GetHandingOverOrganization(int objectNodeId);

        PrintTemplateTransferObject GetRecipientOrganization(int objectNodeId);

        XmlDocument GetXmlNodeTreeData(string nodeIds, int flags, string rootNode);

        XmlDocument GetXmlNonDbUserData(string name, string personalNumber, string location);

        PrintTemplateTransferObject GetOriginalPerson(int objectNodeId);
    }
}
