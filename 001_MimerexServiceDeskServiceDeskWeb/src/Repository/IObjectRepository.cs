using Mimerex.API.Common;
using Mimerex.API.Common.Model;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Debugging;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.tblNode;
using Dapper;
using System;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository
{
    /// <summary>
    /// Reads the asset object tree and details of single objects for a person.
    /// </summary>
    public interface IObjectRepository
    {
        /// <summary>
        /// Access flags for admin, object rights and any AM role are supplied by the caller, not
        /// looked up. The search text, with separate switches for names and properties, narrows the
        /// result. So do an optional start object, the hidden-object filter, optional root class
        /// ids and a tree root name.
        /// </summary>
        IEnumerable<ObjectsTreeModel> GetObjectSubtree(
            int personId,
            bool isAMAdmin,
            bool usingObjectsRights,
            bool haveAnyAmRole,
            string searchText,
            bool searchInNames,
            bool searchInProperties,
            int? objectId,
            bool withoutHidden,
            IEnumerable<int> rootClassIds = null,
            string treeRootName = null
        );

        /// <summary>
        /// Unlike GetObjectSubtree, this requires an object id, takes an extra asset-manager flag,
        /// and has no search arguments.
        /// </summary>
        IEnumerable<ObjectsTreeModel> ExpandTree(
            int personId,
            bool isAMAdmin,
            bool usingObjectsRights,
            bool haveAnyAmRole,
            int objectId,
            bool isAssetManager
            );

        /// <summary>
        /// Returns the chain of objects used for breadcrumb navigation to the given object.
        /// </summary>
        IEnumerable<ObjectDetailsModel.ObjectNavigation> GetBreadCrumbObjects(int objectId);

        Models.Database.Node GetById(int objectId);

        ObjectInfo GetObjectDetailInfo(int objectId);

        /// <summary>
        /// Root classes arrive here as a List, while GetObjectSubtree takes an optional
        /// IEnumerable.
        /// </summary>
        IEnumerable<ObjectsTreeModel> GetTreeRootByClass(
            int personId,
            List<int> rootClass,
            bool isAMAdmin,
            bool usingObjectsRights,
            bool haveAnyAmRole
        );

        /// <summary>
        /// The node id is nullable, so callers may pass null directly.
        /// </summary>
        string GetNodeName(int? nodeId);

        /// <summary>
        /// The return type is nullable, so callers must handle an object with no recorded move.
        /// </summary>
        DateTime? GetLastMovedDateTime(int nodeId);

        SuggestNodeModel GetObjectSuggestModel(int objectId, bool showHealth);

        /// <summary>
        /// Tooltip lines depend on person, locale and admin flag, so the same object can yield
        /// different text for different users.
        /// </summary>
        IEnumerable<string> GetObjectTreeTooltipData(int objectId, int personId, int localeId, bool isAdmin);
    }
}
