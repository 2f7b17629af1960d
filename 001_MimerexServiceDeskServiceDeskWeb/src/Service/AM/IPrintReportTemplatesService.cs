using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using System.Collections.Generic;
using System.Xml;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM
{
    /// <summary>
    /// Supplies the data a print report template needs: templates, folders, sequences, handing-over
    /// and recipient parties, and XML data sources.
    /// </summary>
    public interface IPrintReportTemplatesService
    {
        /// <summary>
        /// Gets print report template list
        /// </summary>
        IEnumerable<PrintReportTemplateInfo> GetPrintReportTemplateList();

        /// <summary>
        /// Gets document folder list for person
        /// </summary>
        IEnumerable<Models.Database.DocumentFolder> GetDocumentFolderListForPerson(int personId, DocumentsViewModel.DocumentFolders documentFolders);

        /// <summary>
        /// Gets enabled sequence info list
        /// </summary>
        IEnumerable<SequenceInfo> GetEnabledSequenceInfoList();

        /// <summary>
        /// Gets transfer confirm type list
        /// </summary>
        IEnumerable<TransferConfirmType> GetTransferConfirmTypeList(string transferConfirmTypeIds);

        /// <summary>
        /// Gets handing over person
        /// </summary>
        PrintTemplateTransferObject GetHandingOverPerson(int loggedOnPersonId, int? loggedOnPersonNodeId, int objectNodeId);

        /// <summary>
        /// Gets recipient person
        /// </summary>
        PrintTemplateTransferObject GetRecipientPerson(int loggedOnPersonId, int? loggedOnPersonNodeId, int objectNodeId);

        /// <summary>
        /// Gets handing over organization
        /// </summary>
        PrintTemplateTransferObject GetHandingOverOrganization(int objectNodeId);

        /// <summary>
        /// Gets recipient organization
        /// </summary>
        PrintTemplateTransferObject GetRecipientOrganization(int objectNodeId);

        /// <summary>
        /// Gets xml node tree data
        /// </summary>
        XmlDocument GetXmlNodeTreeData(string nodeIds, int flags, 
            PrintReportTemplateInfo.PrintTemplateRootNodeType rootNode);

        /// <summary>
        /// Gets xml non database user data
        /// </summary>
        XmlDocument GetXmlNonDbUserData(string name, string personalNumber, string location);

        /// <summary>
        /// Gets original person
        /// </summary>
        PrintTemplateTransferObject GetOriginalPerson(int objectNodeId);
    }
}
