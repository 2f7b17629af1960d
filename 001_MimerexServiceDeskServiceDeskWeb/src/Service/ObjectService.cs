/*
 * Declares two object interfaces. IObjectService covers the object tree, searched or expanded with
 * a person's rights flags, plus node lookups, breadcrumb navigation, detail info, last move time,
 * suggestion models and tree tooltips. IObjectsService finds objects by class ids or by a name
 * string.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object.Properties;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ObjectDetailsModel;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Castle.Components.DictionaryAdapter;
using Castle.Core.Internal;
using Dapper;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Security.Cryptography;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object.Right;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.tblNode;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service
{
    public interface IObjectService
    {
        /// <summary>
        /// The three flags isAMAdmin, usingObjectsRights and haveAnyAmRole are passed here as well
        /// as to ExpandTree and GetTreeRootByClassIds. objectId is nullable, and rootClassIds and
        /// treeRootName default to null.
        /// </summary>
        IEnumerable<ObjectsTreeModel> GetObjectSubtree(int personId, bool isAMAdmin, bool usingObjectsRights, bool haveAnyAmRole, string searchText, bool searchInNames, bool searchInProperties, int? objectId, bool showHidden, IEnumerable<int> rootClassIds = null, string treeRootName = null);
        IEnumerable<ObjectsTreeModel> ExpandTree(int personId, bool isAMAdmin, bool usingObjectsRights, bool haveAnyAmRole, int objectId);
        Node GetById(int objectId);
        /// <summary>
        /// removeLast is true unless the caller passes false.
        /// </summary>
        List<ObjectNavigation> GetBreadCrumbNavigation(int objectId, int personId, bool removeLast = true);
        ObjectInfo GetObjectDetailInfo(int objectId);
        /// <summary>
        /// The root class ids come as a List here, whereas GetObjectSubtree takes them as an
        /// optional IEnumerable.
        /// </summary>
        IEnumerable<ObjectsTreeModel> GetTreeRootByClassIds(int personId, List<int> rootClass, bool isAMAdmin, bool usingObjectsRights, bool haveAnyAmRole);
        string GetNodeName(int nodeId);
        /// <summary>
        /// The result is nullable, so a node may have no move time.
        /// </summary>
        DateTime? GetLastMovedDateTime(int nodeId);
        /// <summary>
        /// A null object id gives null, as the id of a node that isn't there does; health is added only on request.
        /// </summary>
        SuggestNodeModel GetObjectSuggestModel(int? objectId, bool showHealth = false);
        /// <summary>
        /// This is the only tree call that needs a localeId, and it takes a single isAdmin flag
        /// instead of the three rights flags.
        /// </summary>
        string GetObjectTreeTooltip(int objectId, int personId, int localeId, bool isAdmin);
    }

    public interface IObjectsService
    {
        IEnumerable<int> GetObjectsByClassIds(IEnumerable<int> classIds);
        IEnumerable<RelationObjectViewModel> GetObjectsByName(string suggest);
    }
}
