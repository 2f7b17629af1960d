using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.tblNode;
using System;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM
{
    /// <summary>
    /// Contract for reading the asset object tree and single object details; every tree query takes
    /// the caller's person id and role flags so results can be filtered by that user's rights.
    /// </summary>
    public interface IObjectService
    {
        /// <summary>
        /// Gets object subtree
        /// </summary>
        IEnumerable<ObjectsTreeModel> GetObjectSubtree(int personId, bool isAMAdmin, bool usingObjectsRights, bool haveAnyAmRole, string searchText,
            bool searchInNames, bool searchInProperties, int? objectId, bool showHidden, IEnumerable<int> rootClassIds = null, string treeRootName = null,
            bool showDiscardedAssets = true, bool showTemplates = false, bool showAllObjects = false);

        /// <summary>
        /// Expands object tree
        /// </summary>
        IEnumerable<ObjectsTreeModel> ExpandTree(int personId, bool isAMAdmin, bool usingObjectsRights, bool haveAnyAmRole, int objectId);

        /// <summary>
        /// Gets db node by id
        /// </summary>
        Node GetById(int objectId);

        /// <summary>
        /// Gets breadcrumb navigation
        /// </summary>
        List<Models.ObjectDetailsModel.ObjectNavigation> GetBreadCrumbNavigation(int objectId, int personId, bool removeLast = true);

        /// <summary>
        /// Gets object detail info
        /// </summary>
        ObjectInfo GetObjectDetailInfo(int objectId);

        /// <summary>
        /// Gets tree root for specified class ids
        /// </summary>
        IEnumerable<ObjectsTreeModel> GetTreeRootByClassIds(int personId, List<int> rootClass, bool isAMAdmin, bool usingObjectsRights, bool haveAnyAmRole);

        /// <summary>
        /// Gets node name by nodeId
        /// </summary>
        string GetNodeName(int nodeId);

        /// <summary>
        /// Gets organization name by node ID
        /// </summary>
        string GetAmOrganizationName(int nodeId);

        /// <summary>
        /// Gets last moved time
        /// </summary>
        DateTime? GetLastMovedDateTime(int nodeId);

        /// <summary>
        /// Gets object suggest model
        /// </summary>
        SuggestNodeModel GetObjectSuggestModel(int? objectId, bool showHealth = false);

        /// <summary>
        /// Gets object tree tooltip
        /// </summary>
        string GetObjectTreeTooltip(int objectId, int personId, int localeId, bool isAdmin);

        /// <summary>
        /// Check if object is being discarded or is hidden
        /// </summary>
        bool IsDiscardedOrHidden(int objectId);

        /// <summary>
        /// Check if object is computer or computer set
        /// </summary>
        bool IsComputerOrComputerSet(int objectId);

        /// <summary>
        /// Get linked computer id based on id of node
        /// </summary>
        int GetComputerId(int objectId);

        /// <summary>
        /// Returns a node id as a plain int, so a caller cannot tell "none found" from a real id by
        /// the type alone.
        /// </summary>
        int GetFirstOverLicComputerNodeId();
    }
}
