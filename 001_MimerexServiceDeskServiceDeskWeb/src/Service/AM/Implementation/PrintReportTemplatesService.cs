using System.Collections.Generic;
using System.Xml;
using Mimerex.API.Common.Infrastructure;
using Mimerex.API.CMDB.Infrastructure;
using Mimerex.API.Common.Model;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.Common.Model.PagingParams.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Dapper;
using ScopeInfo = Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data.ScopeInfo;
using Mimerex.API.Common.Repository.Database;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects.PrintReportTemplateInfo;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation
{
    /// <summary>
    /// Passes data for printed handover report templates on to the repository; apart from the root
    /// fragment below, nothing is changed on the way.
    /// </summary>
    public class PrintReportTemplatesService : IPrintReportTemplatesService
    {
        public IPrintReportTemplatesRepository repo = new PrintReportTemplatesRepository();

        public IEnumerable<PrintReportTemplateInfo> GetPrintReportTemplateList()
        {
            return repo.GetPrintReportTemplateList();
        }

        public IEnumerable<DocumentFolder> GetDocumentFolderListForPerson(int personId, DocumentsViewModel.DocumentFolders documentFolders)
        {
            return repo.GetDocumentFolderListForPerson(personId, documentFolders);
        }

        public IEnumerable<SequenceInfo> GetEnabledSequenceInfoList()
        {
            return repo.GetEnabledSequenceInfoList();
        }

        public IEnumerable<TransferConfirmType> GetTransferConfirmTypeList(string transferConfirmTypeIds)
        {
            return repo.GetTransferConfirmTypeList(transferConfirmTypeIds);
        }

        public PrintTemplateTransferObject GetHandingOverPerson(int loggedOnPersonId, int? loggedOnPersonNodeId, int objectNodeId)
        {
            return repo.GetHandingOverPerson(loggedOnPersonId, loggedOnPersonNodeId, objectNodeId);
        }
 
        public PrintTemplateTransferObject GetRecipientPerson(int loggedOnPersonId, int? loggedOnPersonNodeId, int objectNodeId)
        {
            return repo.GetRecipientPerson(loggedOnPersonId, loggedOnPersonNodeId, objectNodeId);
        }

        public PrintTemplateTransferObject GetOriginalPerson(int objectNodeId)
        {
            return repo.GetOriginalPerson(objectNodeId);
        }

        public PrintTemplateTransferObject GetHandingOverOrganization(int objectNodeId)
        {
            return repo.GetHandingOverOrganization(objectNodeId);
        }

        public PrintTemplateTransferObject GetRecipientOrganization(int objectNodeId)
        {
            return repo.GetRecipientOrganization(objectNodeId);
        }

        public XmlDocument GetXmlNodeTreeData(string nodeIds, int flags, PrintTemplateRootNodeType nodeType)
        {
            // The root type becomes a fragment such as ", root('report')" that is appended to the
            // repository's query. Any other node type adds nothing.
            string rootNodeTypeWhereCondition = string.Empty;

            if (nodeType == PrintTemplateRootNodeType.Report)
                rootNodeTypeWhereCondition = ", root('report')";
            else if (nodeType == PrintTemplateRootNodeType.Device)
                rootNodeTypeWhereCondition = ", root('device')";
            
            return repo.GetXmlNodeTreeData(nodeIds, flags, rootNodeTypeWhereCondition);
        }

        public XmlDocument GetXmlNonDbUserData(string name, string personalNumber, string location)
        {
            return repo.GetXmlNonDbUserData(name, personalNumber, location);
        }
    }
}
