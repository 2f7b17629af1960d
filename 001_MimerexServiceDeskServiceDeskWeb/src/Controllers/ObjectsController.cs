/*
 * Serves the asset-management objects pages: the object tree, the object table, and JSON endpoints
 * that expand tree nodes on demand and suggest users and organizations. The table uses two
 * requests: a POST builds the grid model, stores it in TempData under its active view id and
 * returns that id, and a GET with that id renders the stored model, or an empty grid if the entry
 * is gone. Tree actions build a fresh ObjectsTreeModel per request, and show the whole tree or a
 * rights-filtered one depending on the asset-administrator role and the node-rights setting. In
 * each suggestion endpoint, a "suggestion" request searches by text, a "value" request resolves a
 * delimited list of ids, and any other type throws a bad-request CustomHttpException.
 */
using Mimerex.API.AM.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    /// <summary>
    /// This rule covers every action unless overridden, as SearchTree and ExpandTree do with
    /// OverrideAuthorization and their own AccessAuthorize that names no Roles.
    /// </summary>
    [AccessAuthorize(Roles = "AnyAMRole", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class ObjectsController : Infrastructure.Controller
    {
        private readonly IObjectPrintService objectPrintService;
        private readonly IElectronicHandoverService electronicHandoverService;

        /// <summary>
        /// The base call ties the controller to the Objects site and the AM application ids.
        /// </summary>
        public ObjectsController(IObjectPrintService objectPrintService, IElectronicHandoverService electronicHandoverService)
            : base(SiteIds.Objects, AppIds.AM)
        {
            this.objectPrintService = objectPrintService;
            this.electronicHandoverService = electronicHandoverService;
        }

        /// <summary>
        /// Duration 0 and NoStore keep the page out of any cache, so each request rebuilds the tree
        /// around the requested id; SearchTree then takes its non-modal branch because modal
        /// defaults to false.
        /// </summary>
        [OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
        public ActionResult Index(int? id = null)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects");

            return SearchTree(selectedNodeId: id, showRequiredPropAlert: true);
        }

        public ActionResult Lists(string viewGuid = null)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects");
            // The table's commands for no chosen row: the Tree/Table chooser (a chosen row's are asked by the list).
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ObjectsTableIndex, new ObjectDetailPropertiesHelper { ObjectIds = new List<int> { 0 }, ClassIds = new List<int> { 0 } });
            // viewGuid is the key returned by the POST overload. Reading TempData marks the entry
            // for removal at the end of the request, so reloading with the same key falls through
            // to an empty grid.
            if (!string.IsNullOrEmpty(viewGuid))
            {
                ObjectsViewModel viewModelFromTempData = TempData[viewGuid] as ObjectsViewModel;

                if (viewModelFromTempData != null)
                {
                    return View("~/Views/AM/Objects/Lists.cshtml", viewModelFromTempData);
                }
            }

            ObjectsViewModel viewModel = new ObjectsViewModel();
            viewModel.Grid = new ObjectsGrid();
            // An empty grid still needs the recycle bin id; here it comes from the special object,
            // whereas SearchTree takes it from the objects it loaded.
            viewModel.RecycleBinId = API.AM.Object.GetSpecialObject(API.AM.Model.ObjectClass.Code.RecycleBin).intNodeId;

            return View("~/Views/AM/Objects/Lists.cshtml", viewModel);
        }

        [HttpPost]
        public ActionResult Lists(string stateString = null, int selectedObjectId = 0)
        {
            ObjectsViewModel viewModel = new ObjectsViewModel();
            // The model is built from the client's serialized grid state and the chosen row, and
            // is rendered only later by the GET overload.
            viewModel.PrepareViewModelWithGridView(selectedObjectId, stateString);

            // The active view's id is the TempData key, so two posts for the same view overwrite
            // one another's stored model.
            string newViewGuid = viewModel.Grid.ActiveView.ViewId.ToString();
            TempData[newViewGuid] = viewModel;

            // The client passes this key back to the GET overload as viewGuid.
            return Json(newViewGuid);
        }

        [OverrideAuthorization]
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM, ForbiddenRoles = "")]
        public ActionResult SearchTree(string searchedText = null, bool searchInNames = false, bool searchInProperties = false, int? selectedNodeId = null, bool showHidden = true, bool modal = false,
                                        string purpose = null, bool showTreeRootObject = false, bool showRequiredPropAlert = false, ObjectTreePurpose? strategy = null)
        {
            ObjectsTreeModel objectsModel = new ObjectsTreeModel();
            ObjectsViewModel viewModel = new ObjectsViewModel();
            IObjectsService objectsService = new Service.AM.Implementation.ObjectsService();

            IEnumerable<int> classForPurpose = null;
            // Only the "NewObject" purpose restricts the tree, to objects of the accounting-group
            // and container classes; this list is used only in the branch without a strategy.
            if ("NewObject".Equals(purpose))
            {
                classForPurpose = objectsService.GetObjectsByClassIds(new List<int> { (int)ObjectClass.Code.AccountingGroup, (int)ObjectClass.Code.Container });
            }

            // The root label is wrapped in angle brackets, e.g. "<" + TreeRoot + ">", and stays
            // null when no root object is wanted.
            string showTreeRootObjectName = showTreeRootObject ? $"<{Localization.TreeRoot}>" : null;
            // The templates' tree (ObjectTemplates/SearchTree) names its purpose as strategy.
            viewModel = strategy.HasValue ? objectsModel.GetViewModel(Url, strategy.Value, searchedText, searchInNames, searchInProperties, selectedNodeId)
                : objectsModel.GetViewModel(Url, showHidden, searchedText, searchInNames, searchInProperties, selectedNodeId, classForPurpose, showTreeRootObjectName, showRequiredPropAlert);

            // With exactly one result, the object flagged target becomes the selection; First
            // throws if no object carries that flag.
            if (viewModel.ResultsCount == 1)
            {
                viewModel.SelectedObjectId = viewModel.Objects.First(x => x.target).id;
            }

            // RecycleBinId stays 0 when the recycle bin is not among the loaded objects, e.g. when
            // a search result leaves it out.
            var recycleBin = viewModel.Objects.FirstOrDefault(x => x.classId == (int)ObjectClass.Code.RecycleBin);
            viewModel.RecycleBinId = recycleBin != null ? recycleBin.id : 0;

            if (modal)
            {
                // Modal callers get only the objects, serialized to a string first; Json then
                // encodes that string again, so the client must parse it twice. No navigation
                // commands are set in this branch.
                return Json(new JavaScriptSerializer().Serialize(viewModel.Objects), JsonRequestBehavior.AllowGet);
            }
            else
            {
                // The tree's commands for no chosen object (a chosen one's are asked by Scripts/objectsTree.js).
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ObjectsTreeIndex, new ObjectDetailPropertiesHelper
                    { ObjectIds = new List<int>(), ClassIds = new List<int>(), IsTemplate = strategy == ObjectTreePurpose.Templates });
                return View("~/Views/AM/Objects/Index.cshtml", viewModel);
            }
        }

        [OverrideAuthorization]
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM, ForbiddenRoles = "")]
        public JsonResult ExpandTree(int nodeId, bool showAllObjects = false, bool showHidden = false, bool showRequiredPropAlert = false, bool isCreatingNewObject = false)
        {
            ObjectsTreeModel objectsModel = new ObjectsTreeModel();
            IEnumerable<ObjectsTreeViewModel> objects = Enumerable.Empty<ObjectsTreeViewModel>();
            // nodeId 0 asks for the top level; any other value asks for the children of that node.
            if (nodeId == 0)
            {
                if (isCreatingNewObject)
                {
                    // When creating an object, the top level offers only accounting groups and
                    // containers, built without the rights flags passed in the other branches.
                    NodesTreeModel nodesTreeModel = new NodesTreeModel(new List<int> { (int)ObjectClass.Code.AccountingGroup, (int)ObjectClass.Code.Container });
                    objects = nodesTreeModel.nodes;
                }
                else
                {
                    // Asset administrators get the whole tree; showAllObjects is honoured only when
                    // node rights are off. Otherwise node rights decide what is visible.
                    objects = objectsModel.MapTreeRootToViewModel((showAllObjects && !tPerson.UsingNodeRights()) || PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRoles(tPerson.GlobalRoles.AssetAdministrators),
                        tPerson.UsingNodeRights(), PersonPrincipal.Current.LocalIdentity.Details.HaveAnyAMRole(), showHidden, showRequiredPropAlert);
                }
            }
            else
            {
                // The full-tree flag follows the same rule as the top level. Example:
                // showAllObjects true, node rights on, user not an asset administrator gives (true
                // && false) || false = false, so node rights filter the children.
                objects = objectsModel.MapExpandToViewModel((showAllObjects && !tPerson.UsingNodeRights()) || PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRoles(tPerson.GlobalRoles.AssetAdministrators),
                                                            tPerson.UsingNodeRights(), PersonPrincipal.Current.LocalIdentity.Details.HaveAnyAMRole(), nodeId, showRequiredPropAlert);
            }

            foreach (ObjectsTreeViewModel item in objects)
            {
                // Each item's icon holds an icon id on the way in and is replaced by a URL to the
                // Object controller's Icon action; the v parameter carries the icon cache version,
                // so the URL changes whenever that version changes.
                item.icon = Url.DefaultAction("Icon", "Object", new { id = item.icon, v = CacheParams.ObjectIcons.Value });
            }

            // AllowGet is needed because the tree script loads nodes with GET, which MVC's Json
            // refuses by default.
            return Json(objects, JsonRequestBehavior.AllowGet);
        }

        public async Task<JsonResult> SuggestAmUsers(SuggestQueryModel model, CancellationToken cancellationToken)
        {
            // Tree rights narrow the results only for users who are not asset administrators while
            // node rights are on.
            bool useTreeRights = !PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRoles(tPerson.GlobalRoles.AssetAdministrators) && tPerson.UsingNodeRights();
            // The linked token is cancelled when either the request token fires or the client
            // disconnects, which stops the database query.
            var cancellationTokenSources = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Response.ClientDisconnectedToken);
            if (model.Type == "suggestion")
            {
                // The query asks for at most 20 rows, so Take(50) below does not cut any further.
                var amUsers = await tblNode.GetAmUsersSuggestionWithTopAsync(model.Query, 20, cancellationTokenSources.Token, useTreeRights);

                List<tblNode.SuggestAmUserModel> suggests = new List<tblNode.SuggestAmUserModel>();
                // Rows are dynamic; NameWithPath gets the bare object name, the same as Name,
                // while the path travels separately in Path.
                foreach (dynamic amUser in amUsers.Take(50))
                {
                    suggests.Add(new tblNode.SuggestAmUserModel()
                    {
                        Id = amUser.Id,
                        Name = amUser.ObjectName,
                        NameWithPath = amUser.ObjectName,
                        Path = amUser.Path,
                        UserName = amUser.UserName,
                        PersonalNumber = amUser.PersonalNumber,
                        Location = amUser.Location
                    });
                }

                // Without AllowGet, MVC rejects this result for a GET request, so the suggestion
                // endpoints work only when called by POST.
                return Json(suggests);
            }

            if (model.Type == "value")
            {
                return await SearchAmUserBySugestModelAsync(model, cancellationTokenSources.Token, useTreeRights);
            }

            // Reached only when Type is neither "suggestion" nor "value", including null.
            throw new CustomHttpException(HttpStatusCode.BadRequest, $"Unrecognized request type {model.Type}");
        }

        private async Task<JsonResult> SearchAmUserBySugestModelAsync(SuggestQueryModel model, CancellationToken cancellationToken, bool useTreeRights)
        {
            List<tblNode.SuggestAmUserModel> suggests = new List<tblNode.SuggestAmUserModel>();
            // A null or empty query returns an empty list without touching the database.
            if (!string.IsNullOrEmpty(model.Query))
            {
                // Only the first character of Delimiter is used, and it must exist whenever Query
                // is non-empty. Example: Query "12,x,0,7" with Delimiter "," looks up 12 and 7 and
                // skips "x" and "0".
                var queries = model.Query.Split(model.Delimiter[0]);
                foreach (var query in queries)
                {
                    if (int.TryParse(query, out int id) && id > 0)
                    {
                        // Ids are resolved one at a time in input order. An id that yields null is
                        // dropped, so the result may be shorter than the input, and a repeated id
                        // is looked up and added again.
                        dynamic node = await tblNode.GetSpecificAmUserSuggestionAsync(id, cancellationToken, useTreeRights);
                        if (node != null)
                        {
                            suggests.Add(new tblNode.SuggestAmUserModel()
                            {
                                Id = node.Id,
                                Name = node.ObjectName,
                                NameWithPath = node.ObjectName,
                                Path = node.Path,
                                UserName = node.UserName,
                                PersonalNumber = node.PersonalNumber,
                                Location = node.Location
                            });
                        }
                    }
                }
            }

            return Json(suggests);
        }

        public async Task<JsonResult> SuggestAmOrganizations(SuggestQueryModel model, CancellationToken cancellationToken)
        {
            bool useTreeRights = !PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRoles(tPerson.GlobalRoles.AssetAdministrators) && tPerson.UsingNodeRights();
            var cancellationTokenSources = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Response.ClientDisconnectedToken);
            if (model.Type == "suggestion")
            {
                // Organizations reuse the user suggestion model; UserName and PersonalNumber stay
                // unset and Location carries the address.
                var amOrganizations = await tblNode.GetAmOrganizationsSuggestionWithTopAsync(model.Query, 20, cancellationTokenSources.Token, useTreeRights);

                List<tblNode.SuggestAmUserModel> suggests = new List<tblNode.SuggestAmUserModel>();
                foreach (dynamic amOrganization in amOrganizations.Take(50))
                {
                    suggests.Add(new tblNode.SuggestAmUserModel()
                    {
                        Id = amOrganization.Id,
                        Name = amOrganization.ObjectName,
                        NameWithPath = amOrganization.ObjectName,
                        Path = amOrganization.Path,
                        Location = amOrganization.Address
                    });
                }
                return Json(suggests);
            }

            if (model.Type == "value")
            {
                return await SearchAmOrganizationBySugestModelAsync(model, cancellationTokenSources.Token, useTreeRights);
            }

            throw new CustomHttpException(HttpStatusCode.BadRequest, $"Unrecognized request type {model.Type}");
        }

        private async Task<JsonResult> SearchAmOrganizationBySugestModelAsync(SuggestQueryModel model, CancellationToken cancellationToken, bool useTreeRights)
        {
            List<tblNode.SuggestAmUserModel> suggests = new List<tblNode.SuggestAmUserModel>();
            if (!string.IsNullOrEmpty(model.Query))
            {
                // Parsing follows the user variant: split on the first Delimiter character, keep
                // only positive integers, and drop ids whose lookup yields null.
                var queries = model.Query.Split(model.Delimiter[0]);
                foreach (var query in queries)
                {
                    if (int.TryParse(query, out int id) && id > 0)
                    {
                        dynamic node = await tblNode.GetSpecificAmOrganizationSuggestionAsync(id, cancellationToken, useTreeRights);

                        if (node != null)
                        {
                            suggests.Add(new tblNode.SuggestAmUserModel()
                            {
                                Id = node.Id,
                                Name = node.ObjectName,
                                NameWithPath = node.ObjectName,
                                Path = node.Path,
                                Location = node.Address
                            });
                        }
                    }
                }
            }

            return Json(suggests);
        }
    }
}
