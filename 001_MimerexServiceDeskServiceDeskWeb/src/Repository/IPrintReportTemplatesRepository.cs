/*
 * Supplies data for print report templates. It returns lists of templates, document folders
 * visible to a person, enabled sequences and transfer confirm types. It finds the handing-over and
 * receiving parties of an object node, as persons or organizations. It also builds XML documents
 * for a node tree or for a person not stored in the database.
 */
using Mimerex.API.Common;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Settings;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.ActionView;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using Dapper;
using Dapper.Contrib.Extensions;
using System.Collections.Generic;
using System.Web;
using System.Web.Hosting;
using System.Xml;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository
{
    public interface IPrintReportTemplatesRepository
    {
        IEnumerable<PrintReportTemplateInfo> GetPrintReportTemplateList();

        IEnumerable<DocumentFolder> GetDocumentFolderListForPerson(int personId);

        IEnumerable<SequenceInfo> GetEnabledSequenceInfoList();

        /// <summary>
        /// Confirm type ids are passed as one string rather than a list.
        /// </summary>
        IEnumerable<TransferConfirmType> GetTransferConfirmTypeList(string transferConfirmTypeIds);

        /// <summary>
        /// The person variants also take the logged-on person id, while the organization variants
        /// need only the object node id.
        /// </summary>
        PrintTemplateTransferObject GetHandingOverPerson(int loggedOnPersonId, int objectNodeId);

        PrintTemplateTransferObject GetRecipientPerson(int loggedOnPersonId, int objectNodeId);

        PrintTemplateTransferObject GetHandingOverOrganization(int objectNodeId);

        PrintTemplateTransferObject GetRecipientOrganization(int objectNodeId);

        /// <summary>
        /// Node ids arrive as one string; flags and the root node name are handed on unchanged to
        /// shape the tree.
        /// </summary>
        XmlDocument GetXmlNodeTreeData(string nodeIds, int flags, string rootNode);

        /// <summary>
        /// Builds XML from plain name, personal number and location values, with no database id.
        /// </summary>
        XmlDocument GetXmlNonDbUserData(string name, string personalNumber, string location);
    }
}
