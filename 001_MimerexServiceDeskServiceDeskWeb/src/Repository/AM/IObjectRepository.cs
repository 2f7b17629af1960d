/*
 * Declares data access for asset objects: building and expanding the object tree for a person
 * according to admin flags, rights usage and AM roles. It also reads breadcrumb paths, node,
 * detail and suggestion models, names, the organization and the last move date, and tooltip lines.
 * It covers attachment linking, type tests, deletion and template marking. The two suggestion
 * methods are asynchronous and take a CancellationToken, while the other members are synchronous.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ObjectDetailsModel;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.tblNode;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface IObjectRepository
    {
        /// <summary>
        /// Takes a nullable objectId and search text, with flags that choose searching in names or
        /// in properties. The trailing parameters default to no root class filter, no root name,
        /// discarded assets shown, templates hidden and not all objects.
        /// </summary>
        IEnumerable<ObjectsTreeModel> GetObjectSubtree(int personId, bool isAMAdmin, bool usingObjectsRights, bool haveAnyAmRole, string searchText, bool searchInNames, bool searchInProperties, int? objectId, bool withoutHidden,
        IEnumerable<int> rootClassIds = null, string treeRootName = null, bool showDiscardedAssets = true, bool showTemplates = false, bool showAllObjects = false);

        IEnumerable<ObjectsTreeModel> ExpandTree(int personId, bool isAMAdmin, bool usingObjectsRights, bool haveAnyAmRole, int objectId, bool isAssetManager);

        IEnumerable<ObjectNavigation> GetBreadCrumbObjects(int objectId);

        Node GetById(int objectId);

        ObjectInfo GetObjectDetailInfo(int objectId);

        IEnumerable<ObjectsTreeModel> GetTreeRootByClass(int personId, List<int> rootClass, bool isAMAdmin, bool usingObjectsRights, bool haveAnyAmRole);

        string GetNodeName(int? nodeId);

        string GetAmOrganizationName(int nodeId);

        DateTime? GetLastMovedDateTime(int nodeId);

        SuggestNodeModel GetObjectSuggestModel(int objectId, bool showHealth);

        IEnumerable<string> GetObjectTreeTooltipData(int objectId, int personId, int localeId, bool isAdmin);

        void LinkAttachments(int objectId, IEnumerable<int> attachmentIds);

        IEnumerable<tDocument> GetAttachmentInfo(IEnumerable<int> attachmentIds);

        bool IsDiscardedOrHidden(int objectId);

        bool IsComputerOrComputerSet(int objectId);

        int GetComputerId(int objectId);

        void Delete(int id);

        Task<IEnumerable<SuggestNodeModel>> SuggestObjectClasses(string suggest, int? typeId, CancellationToken cancellationToken);

        Task<object> SuggestSpecificObjectClassValue(int classId, CancellationToken cancellationToken);

        /// <summary>
        /// Takes a maximum computer count and returns a single computer node id as int.
        /// </summary>
        int GetFirstOverLicComputerNodeId(int maxLicenseComputerCount);

        void SetTemplate(int newObjectId);

        IEnumerable<object> isPersonResponsibleForAsset(int nodeId);
    }
}
