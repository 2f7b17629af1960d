using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.Mvc;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Newtonsoft.Json;
using Xunit;

namespace Mimerex.Tests.AmScreens
{
    /// <summary>The objects' tree, their list and the look-ups (Controllers/ObjectsController).</summary>
    public class ObjectsJobsTests
    {
        /// <summary>
        /// The tree page (as Scripts/objectsTree.js asks it): the tree's commands, an object found by its name with its
        /// expander, expanded to its children and theirs, and a chosen object's commands (Object/GetObjectInfo, a JSON
        /// string of it, then Ticket/GetCommands of ObjectsTreeIndex).
        /// </summary>
        [Fact]
        public void TreeIsSearchedByNameAndANodeExpandedToItsChildren()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                web.Context.Session["MobileDevice"] = web.Context.Session["OutlookAddin"] = false;
                string name = AmRows.Unique("Rack");
                int rackId = AmRows.Node(db, name);
                int serverId = AmRows.Node(db, "Server", parentId: rackId);
                int diskId = AmRows.Node(db, "Disk", parentId: serverId);

                var found = (JsonResult)web.Controller<ObjectsController>("SearchTree").SearchTree(name, searchInNames: true, modal: true);
                var objects = JsonConvert.DeserializeObject<List<ObjectsTreeViewModel>>((string)found.Data);
                Assert.Equal(new[] { rackId }, objects.Where(o => o.target).Select(o => o.id));
                var tree = web.Controller<ObjectsController>("SearchTree");
                string page = web.Html(tree, tree.SearchTree(name, searchInNames: true));
                Assert.Contains("<button type=\"button\" class=\"expander\">+</button>", page.Substring(page.IndexOf("data-id=\"" + rackId + "\"")));
                Assert.Contains(">" + name + "</a>", page);
                Assert.Contains("showTreeOrGrid&#39;, false", page);

                var children = (IEnumerable<ObjectsTreeViewModel>)web.Controller<ObjectsController>("ExpandTree").ExpandTree(rackId, showRequiredPropAlert: true).Data;
                Assert.Equal(new[] { (serverId, "Server", true) }, children.Select(o => (o.id, o.name, o.isParent)));
                children = (IEnumerable<ObjectsTreeViewModel>)web.Controller<ObjectsController>("ExpandTree").ExpandTree(serverId, showRequiredPropAlert: true).Data;
                Assert.Equal(new[] { (diskId, "Disk") }, children.Select(o => (o.id, o.name)));

                var info = JsonConvert.DeserializeObject<Dictionary<string, object>>((string)((JsonResult)web.Controller<ObjectController>("GetObjectInfo").GetObjectInfo(serverId)).Data);
                var commands = web.Controller<TicketController>("GetCommands");
                string helper = JsonConvert.SerializeObject(new { ObjectIds = new[] { info["ObjectId"] }, ClassIds = new[] { info["ClassId"] }, IsTemplate = info["IsTemplate"],
                    ParentObjectId = info["ParentObjectId"], CopiedObjectId = (string)null, ShowCommandsInContextMenu = true });
                Assert.Contains("assetObjectsTree(&#39;CopyObject&#39;)", web.Html(commands, commands.GetCommands("ObjectsTreeIndex", helper)));
            }
        }

        /// <summary>
        /// The templates' table (ObjectTemplates/Lists, which the person's setting then keeps) goes back to their tree by
        /// its Tree command (Scripts/objects.js: ObjectTemplates/SearchTree, whose redirect names the tree's purpose as
        /// strategy, which Objects/SearchTree binds); ObjectTemplates/Index shows the tree again.
        /// </summary>
        [Fact]
        public void TemplatesTableGoesBackToTheTreeOfTheTemplates()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                var templates = web.Controller<ObjectTemplatesController>("Lists");
                Assert.Contains("showTreeOrGrid&#39;, true", web.Html(templates, templates.Lists((string)null)));
                Assert.IsType<ViewResult>(web.Controller<ObjectTemplatesController>().Index());

                var redirect = (RedirectToRouteResult)web.Controller<ObjectTemplatesController>("SearchTree").SearchTree();
                var tree = web.Controller<ObjectsController>("SearchTree");
                var model = (ObjectsViewModel)((ViewResult)Sd.TicketJobsTests.Follow(tree, redirect)).Model;

                Assert.Equal(ObjectTreePurpose.Templates, model.Purpose);
                Assert.Equal(new[] { "Templates" }, model.Objects.Where(o => o.pId == null).Select(o => o.className));
                Assert.IsType<RedirectToRouteResult>(web.Controller<ObjectTemplatesController>().Index());
            }
        }

        [Fact]
        public void ListOfAnObjectsSubtreeIsPreparedForItsScreen()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                string name = AmRows.Unique("Shelf");
                int shelfId = AmRows.Node(db, name, parentId: AmRows.Node(db, "Store"));
                var server = (JsonResult)web.Controller<Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM.ObjectController>("CreateNewObject")
                    .CreateNewObject(shelfId, AmRows.Node(db, "Switch", template: true));
                var controller = web.Controller<ObjectsController>("Lists");

                var viewGuid = (string)((JsonResult)controller.Lists(new ObjectsGrid().StateString, shelfId)).Data;
                var list = (ViewResult)controller.Lists(viewGuid);
                var model = (ObjectsViewModel)list.Model;
                Assert.Contains(name, web.Html(controller, list));

                // The list's view is named for the object and filters the paths below it; the grid asks for its rows with that view.
                var view = model.Grid.ActiveView;
                Assert.Equal(name + "*", view.Name);
                var select = new CallbackModel { callback = CallbackModel.Callbacks.SELECT, viewId = view.ViewId, viewName = view.Name, additionalData = new Dictionary<string, string>(),
                    fields = view.VisibleColumns.Select(c => new CallbackModel.Field { id = c.Definition.Id, filter = c.Filter }).ToList() };
                var rows = model.Grid.GetSelCallRes(select, controller.ControllerContext);
                rows.Execute();
                Assert.Equal(new[] { (int)server.Data }, rows.Records.Select(r => (int)r["NodeId"]));
            }
        }

        /// <summary>
        /// A right-click on an object's row of the objects' table (Scripts/contextMenu.js): the row's commands asked as the
        /// list asks them (Ticket/GetCommands of ObjectsTableIndex with the row's key, kind and parent), whose groups for the
        /// context menu their nav carries (data-context), shown by Ticket/GetContextMenu: the object's own commands.
        /// </summary>
        [Fact]
        public void ObjectsRowContextMenuListsTheObjectsCommands()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                web.Context.Session["MobileDevice"] = web.Context.Session["OutlookAddin"] = false;
                int classId = AmRows.Class(db), parentId = AmRows.Node(db, "Hall"), nodeId = AmRows.Node(db, AmRows.Unique("Beamer"), classId, parentId);
                var commands = web.Controller<TicketController>("GetCommands");
                string helper = JsonConvert.SerializeObject(new { ObjectIds = new[] { nodeId.ToString() }, ClassIds = new[] { classId }, IsTemplate = false,
                    ShowCommandsInContextMenu = true, ParentObjectId = parentId });
                string nav = web.Html(commands, commands.GetCommands("ObjectsTableIndex", helper));

                string context = System.Web.HttpUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(nav, "data-context=\"([^\"]+)\"").Groups[1].Value);
                var menu = web.Controller<TicketController>("GetContextMenu");
                string html = web.Html(menu, menu.GetContextMenu(context));

                Assert.Contains("objectCommands.objectCommands(&#39;move&#39;,false)", html);
                Assert.Contains("objectCommands.objectCommands(&#39;remove&#39;,false)", html);
            }
        }

        [Fact]
        public void AssetUsersAndOrganizationsAreSuggestedByNameAndFoundByTheirIds()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                var user = AssetCheckJobsTests.AssetInCheck(db);
                var controller = web.Controller<ObjectsController>("SuggestAmUsers");

                var suggested = (List<tblNode.SuggestAmUserModel>)controller.SuggestAmUsers(new SuggestQueryModel { Type = "suggestion", Query = user.login }, CancellationToken.None).Result.Data;
                Assert.Equal(new[] { (user.userNodeId, user.login) }, suggested.Select(s => (s.Id, s.UserName)));

                var values = (List<tblNode.SuggestAmUserModel>)controller.SuggestAmUsers(new SuggestQueryModel { Type = "value", Query = $"{user.userNodeId};{int.MaxValue};x", Delimiter = ";" }, CancellationToken.None).Result.Data;
                Assert.Equal(new[] { user.userNodeId }, values.Select(s => s.Id));

                db.Execute("insert into tblClass (intClassId, txtClass) select 51, 'Organization' where not exists (select 1 from tblClass where intClassId = 51)");
                string organization = AmRows.Unique("Branch");
                int organizationId = AmRows.Node(db, organization, 51);
                var organizations = (List<tblNode.SuggestAmUserModel>)web.Controller<ObjectsController>("SuggestAmOrganizations")
                    .SuggestAmOrganizations(new SuggestQueryModel { Type = "suggestion", Query = organization.Substring(2) }, CancellationToken.None).Result.Data;
                Assert.Equal(new[] { organizationId }, organizations.Select(s => s.Id));
            }
        }

        /// <summary>
        /// The divider between the objects (tree or list) and the chosen object's detail: its script posts the width to
        /// the action that the divider names, and the next page opens at that width (another each run).
        /// </summary>
        private static void DividerWidthIsKept(string action, Func<PersonController, string, ActionResult> post, Func<ObjectsController, ActionResult> open)
        {
            string width = new Random().Next(200, 900).ToString();
            using (var db = AmRows.Open())
            {
                string login = AmRows.Administrator(db);
                Func<string> page = () =>
                {
                    using (var web = new WebRequest(login))
                    {
                        var controller = web.Controller<ObjectsController>();
                        return web.Html(controller, open(controller));
                    }
                };
                Assert.Contains("<div class=\"divider\" data-size=\"/Person/" + action + "\">", page());
                using (var web = new WebRequest(login))
                    Assert.Equal(1, ((JsonResult)post(web.Controller<PersonController>(action), width)).Data);
                Assert.Contains("<div style=\"width: " + width + "px\">", page());
            }
        }

        [Fact]
        public void DividerBesideTheTreeKeepsTheTreesWidth()
        {
            DividerWidthIsKept("SetObjectDetailTreeWidth", (person, width) => person.SetObjectDetailTreeWidth(width), objects => objects.Index());
        }

        [Fact]
        public void DividerBesideTheListKeepsTheListsWidth()
        {
            DividerWidthIsKept("SetObjectDetailGridWidth", (person, width) => person.SetObjectDetailGridWidth(width), objects => objects.Lists((string)null));
        }
    }
}
