/*
 * Forwards object-tree, object-detail and navigation queries to an object repository that the
 * service creates for itself, adding argument checks, rights lookups and output shaping around
 * some calls. Most methods pass their arguments straight through. ExpandTree resolves the global
 * asset-management administrator role before delegating. GetBreadCrumbNavigation filters and
 * reorders the repository's breadcrumb list using the current principal's read rights.
 * GetObjectTreeTooltip caps the number of lines it returns.
 */
using Mimerex.API.Common;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ObjectDetailsModel;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.tblNode;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Implementation
{
    public class ObjectService : IObjectService
    {
        /// <summary>
        /// The repository is created when the service is, not injected; because the field is
        /// public, callers can replace it.
        /// </summary>
        public IObjectRepository objectRepository = new ObjectRepository();
        public IEnumerable<ObjectsTreeModel> GetObjectSubtree(int personId, bool isAMAdmin, bool usingObjectsRights, bool haveAnyAmRole, string searchText, bool searchInNames,
            bool searchInProperties, int? objectId, bool showHidden, IEnumerable<int> rootClassIds, string treeRootName)
        {
            return objectRepository.GetObjectSubtree(personId, isAMAdmin, usingObjectsRights, haveAnyAmRole, searchText, searchInNames, searchInProperties,
                objectId, showHidden, rootClassIds, treeRootName);
        }

        public IEnumerable<ObjectsTreeModel> ExpandTree(int personId, bool isAMAdmin, bool usingObjectsRights, bool haveAnyAmRole, int objectId)
        {
            // The role lookup runs only when the caller has not already passed isAMAdmin as true.
            // Both the caller's flag and this resolved flag go to the repository.
            bool personAMAdmin = true;
            if (!isAMAdmin)
            {
                personAMAdmin = PersonRights.HaveGlobalRole(personId, RoleBehavior.BehaviorId.AssetManagementAdministrator);
            }

            return objectRepository.ExpandTree(personId, isAMAdmin, usingObjectsRights, haveAnyAmRole, objectId, personAMAdmin);
        }

        public Node GetById(int objectId)
        {
            // Zero and negative ids are rejected here, so the repository is never asked for them.
            if (objectId <= 0)
            {
                throw new ArgumentOutOfRangeException("Parameter objectId must be greater than 0");
            }

            return objectRepository.GetById(objectId);
        }

        public List<ObjectNavigation> GetBreadCrumbNavigation(int objectId, int personId, bool removeLast = true)
        {
            var retVal = new List<ObjectNavigation>();

            // Each entry is added with Insert(0), so the result comes out in the reverse of the
            // repository's order. For example, if the repository returns A, B, C and removeLast is
            // true, A is skipped and the result is C, B.
            var breadCrumbObjects = objectRepository.GetBreadCrumbObjects(objectId);
            // A person without any asset-management role sees only the nodes the current principal
            // can read, and each of them is marked clickable. Anyone else sees every node, with
            // its clickable flag set to the principal's read right.
            bool hideUnclickable = !PersonRights.HaveAnyAssetManagementRole(personId);

            foreach (var tempItem in breadCrumbObjects)
            {
                // The entry compared against is the repository's first item, which would be the
                // last one after the reversal.
                if (tempItem == breadCrumbObjects.First() && removeLast)
                {
                    continue;
                }

                if (hideUnclickable)
                {
                    // The read right is checked on PersonPrincipal.Current, not on the personId
                    // argument.
                    if (PersonPrincipal.Current.LocalIdentity.HaveNodeReadRight(tempItem.NodeId))
                    {
                        retVal.Insert(0, new ObjectNavigation(tempItem.NodeId, tempItem.NodeName, true));
                    }
                }
                else
                {
                    retVal.Insert(0, new ObjectNavigation(tempItem.NodeId, tempItem.NodeName, PersonPrincipal.Current.LocalIdentity.HaveNodeReadRight(tempItem.NodeId)));
                }
            }

            return retVal;
        }

        public ObjectInfo GetObjectDetailInfo(int objectId)
        {
            if (objectId <= 0)
            {
                throw new ArgumentOutOfRangeException("Parameter objectId must be greater than 0");
            }
            return objectRepository.GetObjectDetailInfo(objectId);
        }

        public IEnumerable<ObjectsTreeModel> GetTreeRootByClassIds(int personId, List<int> rootClass, bool isAMAdmin, bool usingObjectsRights, bool haveAnyAmRole)
        {
            return objectRepository.GetTreeRootByClass(personId,rootClass, isAMAdmin, usingObjectsRights, haveAnyAmRole);
        }

        public string GetNodeName(int nodeId)
        {
            return objectRepository.GetNodeName(nodeId);
        }

        public DateTime? GetLastMovedDateTime(int nodeId)
        {
            return objectRepository.GetLastMovedDateTime(nodeId);
        }

        public SuggestNodeModel GetObjectSuggestModel(int? objectId, bool showHealth = false)
        {
            // A null id returns null without calling the repository.
            if (objectId == null)
            {
                return null;
            }

            return objectRepository.GetObjectSuggestModel((int)objectId, showHealth);
        }

        public string GetObjectTreeTooltip(int objectId, int personId, int localeId, bool isAdmin)
        {
            var data = objectRepository.GetObjectTreeTooltipData(objectId, personId, localeId, isAdmin);

            // No more than 26 data lines are kept. With 30 lines, the first 26 are joined and the
            // localized dots follow on a 27th line.
            if (data.Count() <= 26)
            {
                return String.Join(Environment.NewLine, data);
            }

            return String.Join(Environment.NewLine, data.Take(26)) + Environment.NewLine + Resources.Localization.Dots;
        }

    }
}
