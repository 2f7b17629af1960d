/*
 * Builds the object tree by mapping node-service results to tree view models, either the plain
 * type or the type carrying required-property alerts. GetViewModel either turns a tree purpose
 * into display switches through ObjectTreeDisplayProperties or takes the switches directly. It
 * then calls MapSearchToViewModel, counts the target nodes and rewrites each node's icon into an
 * action URL. The expand and tree-root mappings serve one node's children and the unfiltered
 * subtree with the same flags. Every mapping reads the current person from PersonPrincipal.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using AutoMapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Resources = Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects
{
    /// <summary>
    /// Properties use lower-case names, and the nested profile maps them by name to both tree view
    /// models.
    /// </summary>
    public class ObjectsTreeModel
    {
        public const int MaxObjectCount = 250;

        public int id { get; set; }

        public int? pId { get; set; }

        public string icon { get; set; }

        public string name { get; set; }

        public bool isParent { get; set; }

        public int classId { get; set; }

        public bool requiredPropertyAlert { get; set; }

        public bool hideRequiredPropertyAlert { get; set; }

        public bool isDefaultTemplate { get; set; }

        public string className { get; set; }

        /// <summary>
        /// GetViewModel counts the nodes with this flag set as the number of results.
        /// </summary>
        public bool target { get; set; }

        public bool drag { get; set; }

        /// <summary>
        /// Maps search results to viewmodel
        /// </summary>
        public IEnumerable<ObjectsTreeViewModel> MapSearchToViewModel(bool showAllObjects, bool usingNodeRights, bool haveAnyAmRole, string searchText, bool searchInNames, bool searchInProperties, int? nodeId, bool showHidden, IEnumerable<int> rootClassIds = null, string treeRootName = null, bool showRequiredPropAlert = false, bool showDiscardedAssets = true, bool showTemplates = false)
        {
            // AM administrators always get the show-all flag, whatever showAllObjects says.
            var isAmAdmin = PersonPrincipal.CurrentPerson.IsAMAdmin();

            var nodes = nodeService.GetObjectSubtree(PersonPrincipal.CurrentPersonId, isAmAdmin || showAllObjects, usingNodeRights, haveAnyAmRole, searchText, searchInNames, searchInProperties, nodeId, showHidden, rootClassIds, treeRootName, showDiscardedAssets, showTemplates, false);

            var mapper = AutoMapperConfig.Configuration.CreateMapper();

            // The alert type is returned through the ObjectsTreeViewModel element type, so it must
            // convert to that type. Callers get the alert fields only when showRequiredPropAlert
            // is true.
            return showRequiredPropAlert ? mapper.Map<IEnumerable<ObjectsTreeAlertViewModel>>(nodes) : mapper.Map<IEnumerable<ObjectsTreeViewModel>>(nodes);
        }

        /// <summary>
        /// Maps node subtree to viewmodel
        /// </summary>
        public IEnumerable<ObjectsTreeViewModel> MapExpandToViewModel(bool showAllObjects, bool usingNodeRights, bool haveAnyAmRole, int nodeId, bool showRequiredPropAlert = false)
        {
            // Unlike the search mapping, showAllObjects goes through unchanged here, with no
            // override for AM administrators.
            var nodes = nodeService.ExpandTree(PersonPrincipal.CurrentPersonId, showAllObjects, usingNodeRights, haveAnyAmRole, nodeId);

            var mapper = AutoMapperConfig.Configuration.CreateMapper();

            return showRequiredPropAlert ? mapper.Map<IEnumerable<ObjectsTreeAlertViewModel>>(nodes) : mapper.Map<IEnumerable<ObjectsTreeViewModel>>(nodes);
        }

        /// <summary>
        /// Maps tree root to viewmodel
        /// </summary>
        public IEnumerable<ObjectsTreeViewModel> MapTreeRootToViewModel(bool showAllObjects, bool usingNodeRights, bool haveAnyAmRole, bool showHidden, bool showRequiredPropAlert = false)
        {
            // Queries with no search text, no selected node, no root class limit and no root name;
            // discarded assets are included and templates are not.
            var nodes = nodeService.GetObjectSubtree(PersonPrincipal.CurrentPersonId, showAllObjects, usingNodeRights, haveAnyAmRole, null, false, false, null, showHidden, null, null, true, false, false);

            var mapper = AutoMapperConfig.Configuration.CreateMapper();

            return showRequiredPropAlert ? mapper.Map<IEnumerable<ObjectsTreeAlertViewModel>>(nodes) : mapper.Map<IEnumerable<ObjectsTreeViewModel>>(nodes);
        }

        /// <summary>
        /// Builds the tree for one purpose; for Templates with no template root, Objects is empty.
        /// </summary>
        public ObjectsViewModel GetViewModel(UrlHelper url, ObjectTreePurpose objectsTreePurpose, string searchedText, bool searchInNames, bool searchInProperties, int? selectedNodeId)
        {
            var viewModel = new ObjectsViewModel { Purpose = objectsTreePurpose };

            var objectsService = new ObjectsService();

            var usingRights = tPerson.UsingNodeRights();
            // Counts as an AM administrator when the person holds any one of the asset
            // administrator global roles.
            var isAmAdmin = PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRoles(tPerson.GlobalRoles.AssetAdministrators, haveOneFromMoreRoles: true);
            var dtp = new ObjectTreeDisplayProperties(objectsTreePurpose, usingRights, isAmAdmin);
            // Templates are rooted at the template root node itself rather than at dtp.ClassIDs.
            // If that special object is missing, the tree is empty and the node service is not
            // queried.
            if (objectsTreePurpose == ObjectTreePurpose.Templates)
            {
                var rootTemplateNode = API.AM.Object.GetSpecialObject(API.AM.Model.ObjectClass.Code.Templates);
                if (rootTemplateNode != null)
                {
                    // The role flag passed on is true for settings managers, holders of any AM
                    // role, administrators, AM administrators, or when the purpose shows all
                    // objects; showAllObjects itself goes in as false.
                    var haveAnyAMRole = PersonPrincipal.Current.LocalIdentity.Details.IsSettingsManager() || PersonPrincipal.Current.LocalIdentity.Details.HaveAnyAMRole() || PersonPrincipal.Current.LocalIdentity.Details.IsAdmin();
                    viewModel.Objects = MapSearchToViewModel(false, usingRights, haveAnyAMRole || isAmAdmin || dtp.ShowAllObjects, searchedText, searchInNames, searchInProperties, selectedNodeId, dtp.ShowHidden, new List<int> { rootTemplateNode.intNodeId }, dtp.TreeRootName, dtp.ShowRequiredPropAlert, dtp.ShowDiscardedAssets, dtp.ShowTemplates).ToList();
                }
                else
                {
                    viewModel.Objects = new List<ObjectsTreeViewModel>();
                }
            }
            else
            {
                // For every other purpose the role flag also turns true when the purpose shows all
                // objects, and the roots come from dtp.ClassIDs.
                var haveAnyAMRole = PersonPrincipal.Current.LocalIdentity.Details.HaveAnyAMRole() || dtp.ShowAllObjects;
                viewModel.Objects = MapSearchToViewModel((isAmAdmin || dtp.ShowAllObjects), usingRights, haveAnyAMRole, searchedText, searchInNames, searchInProperties, selectedNodeId, dtp.ShowHidden, dtp.ClassIDs, dtp.TreeRootName, dtp.ShowRequiredPropAlert, dtp.ShowDiscardedAssets, dtp.ShowTemplates).ToList();
            }
            // ResultsCount counts only nodes flagged target, not every node returned; AfterSearch
            // is true when either search switch is on.
            viewModel.ResultsCount = viewModel.Objects.Count(o => o.target);
            viewModel.AfterSearch = searchInNames || searchInProperties;
            viewModel.SelectedObjectId = selectedNodeId;

            // Each icon field holds an icon id until here and is replaced by a URL to the Object
            // controller's Icon action, with CacheParams.ObjectIcons.Value as v. The change sticks
            // because Objects was materialized with ToList.
            foreach (var o in viewModel.Objects)
            {
                o.icon = url.DefaultAction("Icon", "Object", new { id = o.icon, v = CacheParams.ObjectIcons.Value });
            }

            return viewModel;
        }

        /// <summary>
        /// Builds the tree with the switches given instead of a purpose: classIds limits the roots,
        /// treeRootName (when not null) shows the root pseudo-node.
        /// </summary>
        public ObjectsViewModel GetViewModel(UrlHelper url, bool showHidden, string searchedText, bool searchInNames, bool searchInProperties, int? selectedNodeId, IEnumerable<int> classIds, string treeRootName, bool showRequiredPropAlert)
        {
            var viewModel = new ObjectsViewModel();
            var usingRights = tPerson.UsingNodeRights();
            var isAmAdmin = PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRoles(tPerson.GlobalRoles.AssetAdministrators, haveOneFromMoreRoles: true);
            // Only eleven arguments are given, so discarded assets stay shown and templates hidden
            // through MapSearchToViewModel's defaults; isAmAdmin goes in as showAllObjects.
            viewModel.Objects = MapSearchToViewModel(isAmAdmin, usingRights, PersonPrincipal.Current.LocalIdentity.Details.HaveAnyAMRole(), searchedText, searchInNames, searchInProperties, selectedNodeId, showHidden, classIds, treeRootName, showRequiredPropAlert).ToList();
            viewModel.ResultsCount = viewModel.Objects.Count(o => o.target);
            viewModel.AfterSearch = searchInNames || searchInProperties;
            viewModel.SelectedObjectId = selectedNodeId;
            foreach (var o in viewModel.Objects)
            {
                o.icon = url.DefaultAction("Icon", "Object", new { id = o.icon, v = CacheParams.ObjectIcons.Value });
            }
            return viewModel;
        }

        /// <summary>
        /// Created by a field initializer, so every mapping method can use it as soon as the object
        /// exists.
        /// </summary>
        IObjectService nodeService = new ObjectService();

        private class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                CreateMap<ObjectsTreeModel, ObjectsTreeViewModel>();
                CreateMap<ObjectsTreeModel, ObjectsTreeAlertViewModel>();
            }
        }
    }
    /// <summary>
    /// Turns a tree purpose into display switches. The constructor first sets every switch to its
    /// default, and the switch then changes only what each purpose needs; a purpose with no case
    /// keeps all the defaults.
    /// </summary>
    public class ObjectTreeDisplayProperties
    {
        public bool ShowAllObjects { get; set; }
        public bool ShowHidden { get; set; }
        public bool ShowDiscardedAssets { get; set; }
        public bool ShowRequiredPropAlert { get; set; }
        public bool ShowTemplates { get; set; }
        public string TreeRootName { get; set; }
        public IEnumerable<int> ClassIDs { get; set; }

        public ObjectTreeDisplayProperties(ObjectTreePurpose objectsTreePurpose, bool usingRights, bool isAmAdmin)
        {
            ShowAllObjects = false;
            ShowHidden = false;
            ShowDiscardedAssets = true;
            ShowTemplates = false;
            ShowRequiredPropAlert = false;
            TreeRootName = null;
            ClassIDs = null;
            var objectsService = new ObjectsService();

            switch (objectsTreePurpose)
            {
                case ObjectTreePurpose.Move:
                    // Move shows a root pseudo-node named with the localized tree-root text
                    // wrapped in angle brackets.
                    TreeRootName = "<" + Resources.Localization.TreeRoot + ">";
                    // Hidden objects are shown whenever node rights are in use; without node
                    // rights, only AM administrators see them.
                    if (usingRights)
                        ShowHidden = true;
                    else
                        ShowHidden = isAmAdmin;
                    break;
                case ObjectTreePurpose.Default:
                    // Default uses the same hidden rule as Move, with required-property alerts
                    // turned on and no root pseudo-node.
                    ShowRequiredPropAlert = true;
                    if (usingRights)
                        ShowHidden = true;
                    else
                        ShowHidden = isAmAdmin;
                    break;
                case ObjectTreePurpose.Security:
                    // Security shows everything, templates and hidden objects included, with no
                    // limit on the roots.
                    ShowAllObjects = true;
                    ShowTemplates = true;
                    ShowHidden = true;
                    break;
                case ObjectTreePurpose.New:
                    ShowHidden = true;
                    // New limits the roots to the ids of objects of the Templates and Site
                    // classes, fetched from the service during construction.
                    ClassIDs = objectsService.GetObjectsByClassIds(new List<int>()
                    {
                        (int) API.AM.Model.ObjectClass.Code.Templates,
                        (int) API.AM.Model.ObjectClass.Code.Site
                    });
                    break;
                case ObjectTreePurpose.Links:
                    // Links keeps every default except that discarded assets are hidden.
                    ShowDiscardedAssets = false;
                    break;
                case ObjectTreePurpose.Templates:
                    ShowHidden = true;
                    ShowTemplates = true;
                    ShowAllObjects = false;
                    // Templates shows hidden objects and templates, with the roots limited to
                    // objects of the Templates class.
                    ClassIDs = objectsService.GetObjectsByClassIds(new List<int>() { (int)API.AM.Model.ObjectClass.Code.Templates });
                    break;
            }
        }
    }
}
