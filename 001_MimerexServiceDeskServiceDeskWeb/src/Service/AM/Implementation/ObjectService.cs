/*
 * Serves asset objects (nodes) over an IObjectRepository, adding id range checks, rights lookups
 * and result shaping on top of the repository calls. ExpandTree works out the AM view-tool right
 * before querying. GetBreadCrumbNavigation filters and flags nodes by the current principal's read
 * rights. GetObjectTreeTooltip caps the tooltip length. GetFirstOverLicComputerNodeId combines the
 * activation module's licensed computer count with a short-lived cache entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Environment;
using Mimerex.API.Utils;
using Mimerex.ActivationKey.Modules;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ObjectDetailsModel;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.tblNode;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.API.Common;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation
{
    public class ObjectService : IObjectService
    {
        /// <summary>
        /// Public and created with the concrete repository, so callers can replace it.
        /// </summary>
        public IObjectRepository objectRepository = new ObjectRepository();

        /// <summary>
        /// Gets object subtree by selected object
        /// </summary>
        public IEnumerable<ObjectsTreeModel> GetObjectSubtree(int personId, bool isAMAdmin, bool usingObjectsRights, bool haveAnyAmRole, string searchText, bool searchInNames, bool searchInProperties, int? objectId, bool showHidden, IEnumerable<int> rootClassIds, string treeRootName, bool showDiscardedAssets = true, bool showTemplates = false, bool showAllObjects = false)
        {
            return objectRepository.GetObjectSubtree(personId, isAMAdmin, usingObjectsRights, haveAnyAmRole, searchText, searchInNames, searchInProperties, objectId, showHidden, rootClassIds, treeRootName,
                showDiscardedAssets, showTemplates, showAllObjects);
        }

        public IEnumerable<ObjectsTreeModel> ExpandTree(int personId, bool isAMAdmin, bool usingObjectsRights, bool haveAnyAmRole, int objectId)
        {
            // AM admins are given the view-tool right outright. Other users get it only through a
            // global role lookup.
            bool amViewToolsRight = true;
            if (!isAMAdmin)
            {
                amViewToolsRight = PersonRights.HaveGlobalRole(personId, Mimerex.API.Common.Model.Database.RoleBehavior.BehaviorId.AMViewTool, true);
            }

            return objectRepository.ExpandTree(personId, isAMAdmin, usingObjectsRights, haveAnyAmRole, objectId, amViewToolsRight);
        }

        public Node GetById(int objectId)
        {
            if (objectId <= 0) { throw new ArgumentOutOfRangeException("Parameter objectId must be greater than 0"); }
            return objectRepository.GetById(objectId);
        }

        public List<ObjectNavigation> GetBreadCrumbNavigation(int objectId, int personId, bool removeLast = true)
        {
            List<ObjectNavigation> result = new List<ObjectNavigation>();
            // The result is built by inserting at index 0, so it comes out in reverse repository
            // order. For example, repository items [C, B, A] with removeLast give [A, B], since
            // the first item C is skipped.
            var objects = objectRepository.GetBreadCrumbObjects(objectId);

            // Checked once per call, not for each node.
            bool haveNoAmRole = !PersonRights.HaveAnyAssetManagementRole(personId, false);

            foreach (var obj in objects)
            {
                // The skipped item is found by reference against the sequence's first element.
                if (ReferenceEquals(obj, objects.First()) && removeLast)
                {
                    continue;
                }
                // Without any AM role, nodes the principal cannot read are left out. With a role,
                // every node is kept and flagged with its read right.
                if (haveNoAmRole)
                {
                    if (PersonPrincipal.Current.LocalIdentity.HaveNodeReadRight(obj.NodeId))
                    {
                        result.Insert(0, new ObjectNavigation(obj.NodeId, obj.NodeName, haveReadRight: true));
                    }
                }
                else
                {
                    result.Insert(0, new ObjectNavigation(obj.NodeId, obj.NodeName, haveReadRight: PersonPrincipal.Current.LocalIdentity.HaveNodeReadRight(obj.NodeId)));
                }
            }

            return result;
        }

        public ObjectInfo GetObjectDetailInfo(int objectId)
        {
            if (objectId <= 0) { throw new ArgumentOutOfRangeException("Parameter objectId must be greater than 0"); }
            return objectRepository.GetObjectDetailInfo(objectId);
        }

        public IEnumerable<ObjectsTreeModel> GetTreeRootByClassIds(int personId, List<int> rootClass, bool isAMAdmin, bool usingObjectsRights, bool haveAnyAmRole)
        {
            return objectRepository.GetTreeRootByClass(personId, rootClass, isAMAdmin, usingObjectsRights, haveAnyAmRole);
        }

        public string GetNodeName(int nodeId)
        {
            return objectRepository.GetNodeName((int?)nodeId);
        }

        public string GetAmOrganizationName(int nodeId)
        {
            // Node id 0 returns the localized "Unassigned" text without querying.
            if (nodeId == 0)
            {
                return Localization.Unassigned;
            }

            return objectRepository.GetAmOrganizationName(nodeId);
        }

        public DateTime? GetLastMovedDateTime(int nodeId)
        {
            return objectRepository.GetLastMovedDateTime(nodeId);
        }

        public SuggestNodeModel GetObjectSuggestModel(int? objectId, bool showHealth = false)
        {
            // A null objectId gives null, as the id of a node that isn't there does.
            return objectId == null ? null : objectRepository.GetObjectSuggestModel(objectId.Value, showHealth);
        }

        public string GetObjectTreeTooltip(int objectId, int personId, int localeId, bool isAdmin)
        {
            IEnumerable<string> data = objectRepository.GetObjectTreeTooltipData(objectId, personId, localeId, isAdmin);
            // Counting enumerates the data once, and Take enumerates it again when the limit is
            // exceeded.
            int dataCount = data.Count();

            const int lineLimit = 26;
            // With 26 or fewer lines all are joined. With 30 lines, the first 26 are joined and a
            // new line plus Localization.Dots is appended.
            if (dataCount <= lineLimit)
            {
                return String.Join(NewLine, data);
            }

            return String.Join(NewLine, data.Take(lineLimit)) + NewLine + Localization.Dots;
        }

        public bool IsDiscardedOrHidden(int objectId)
        {
            if (objectId <= 0) { throw new ArgumentOutOfRangeException("Parameter objectId must be greater than 0"); }
            return objectRepository.IsDiscardedOrHidden(objectId);
        }

        public bool IsComputerOrComputerSet(int objectId)
        {
            if (objectId <= 0) { throw new ArgumentOutOfRangeException("Parameter objectId must be greater than 0"); }
            return objectRepository.IsComputerOrComputerSet(objectId);
        }

        public int GetComputerId(int objectId)
        {
            if (objectId <= 0) { throw new ArgumentOutOfRangeException("Parameter objectId must be greater than 0"); }
            return objectRepository.GetComputerId(objectId);
        }

        /// <summary>
        /// Returns node id of computer that has higher asset id than license and is not discarded
        /// </summary>
        public int GetFirstOverLicComputerNodeId()
        {
            // The licensed computer count comes from the AssetLicense activation module.
            int maxLicenseComputerCount = ((AssetLicense)Mimerex.API.Common.Activation.GetModule(ModuleInfo.ModuleId.AssetLicense)).GetComputerCount();

            // The count is read on every call, but while the cache entry lives (lifetime argument
            // 5) the stored node id is returned. A licence change therefore shows only after the
            // entry expires.
            return CacheUtil.GetOrCreateCachedItem("First_over_license_computer_nodeId", () => objectRepository.GetFirstOverLicComputerNodeId(maxLicenseComputerCount), 5);
        }
    }
}
