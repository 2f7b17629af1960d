/*
 * Builds the object tree for a node-picker dialog, either expanded around a selected node or
 * rooted at given class ids. Both constructors query the object service with the current user's
 * id, asset-admin role, node-rights setting and asset-management roles. They then map the result
 * to ObjectsTreeViewModel with the app's AutoMapper configuration.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;

using System.Collections.Generic;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tPerson;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class NodesTreeModel
    {
        public int Value { get; set; }

        public IEnumerable<ObjectsTreeViewModel> nodes { get; set; }

        public string InputTargetId { get; set; }

        public string DialogName { get; set; }

        /// <summary>
        /// Created per model instance and used by both constructors.
        /// </summary>
        IObjectService nodeService = new ObjectService();

        public ObjectTreePurpose Purpose { get; set; }

        public NodesTreeModel(int? requesterId, int? selectedNodeId, string inputTargetId, ObjectTreePurpose objectsTreePurpose)
        {
            InputTargetId = inputTargetId;

            // Without asset management only InputTargetId is set; Value stays 0, Purpose keeps its
            // default and nodes stays null.
            if (!ActivationHelper.IsAmActivated)
                return;

            Value = selectedNodeId.HasValue ? selectedNodeId.Value : 0;
            Purpose = objectsTreePurpose;

            // A missing or zero selection falls back to the requester's own node, e.g.
            // selectedNodeId null and requesterId 12 give Value = Person.GetUserNodeId(12); a
            // requester id of zero or less leaves Value at 0.
            if (Value == 0 && requesterId.HasValue && requesterId > 0)
            {
                Value = Person.GetUserNodeId(requesterId.Value);
            }

            bool useNodeRight = UsingNodeRights();
            bool isAdmin = PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRoles(GlobalRoles.AssetAdministrators);

            ObjectTreeDisplayProperties objectTreeDisplayProperies = new ObjectTreeDisplayProperties(objectsTreePurpose, useNodeRight, isAdmin);

            // The single | evaluates both operands, so all objects are shown to admins or whenever
            // the display properties ask for it; ShowAllObjects also widens the asset-management
            // role argument.
            var nodesResult = nodeService.GetObjectSubtree(
                PersonPrincipal.CurrentPersonId,
                isAdmin| objectTreeDisplayProperies.ShowAllObjects, 
                useNodeRight, 
                PersonPrincipal.Current.LocalIdentity.Details.HaveAnyAMRole() || objectTreeDisplayProperies.ShowAllObjects,
                searchText: null,
                searchInNames: false,
                searchInProperties: false,
                objectId: Value,
                showHidden: objectTreeDisplayProperies.ShowHidden,
                rootClassIds: objectTreeDisplayProperies.ClassIDs,
                treeRootName: objectTreeDisplayProperies.TreeRootName,
                showDiscardedAssets: objectTreeDisplayProperies.ShowDiscardedAssets,
                showTemplates: objectTreeDisplayProperies.ShowTemplates,
                showAllObjects: objectTreeDisplayProperies.ShowAllObjects);

            nodes = AutoMapperConfig.Configuration.CreateMapper().Map<IEnumerable<ObjectsTreeViewModel>>(nodesResult);
        }

        /// <summary>
        /// Loads only the roots for the given class ids; InputTargetId, Value and Purpose are left
        /// unset.
        /// </summary>
        public NodesTreeModel(List<int> rootClass)
        {
            var nodesResult = nodeService.GetTreeRootByClassIds(PersonPrincipal.CurrentPersonId, rootClass,
                PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRoles(GlobalRoles.AssetAdministrators),
                UsingNodeRights(), PersonPrincipal.Current.LocalIdentity.Details.HaveAnyAMRole());

            nodes = AutoMapperConfig.Configuration.CreateMapper().Map<IEnumerable<ObjectsTreeViewModel>>(nodesResult);
        }
    }
}
