using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Nodes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Xunit;
using SuggestDictModel = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tblDict.SuggestDictModel;

namespace Mimerex.Tests.AmAdminJobs
{
    /// <summary>Object rights of a person or a role and the class suggestion (Controllers/Admin/NodeController).</summary>
    public class NodeSecurityJobsTests
    {
        [Fact]
        public void RightOfARoleOnAClassIsSavedOnlyWithAPermissionEditedAndDeleted()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                int roleId = db.ExecuteScalar<int>("insert into tRole (sRole, RoleBehaviorId) values (@name, 1); select cast(SCOPE_IDENTITY() as int)", new { name = AmRows.Unique("Team") });
                int classId = AmRows.Class(db);
                var form = (NodeSecurityRightModel)((PartialViewResult)web.Controller<NodeController>("EditNodeSecurityRight").EditNodeSecurityRight(0, 0, roleId)).Model;
                form.lintClassId = classId;
                var refused = web.Controller<NodeController>("EditNodeSecurityRight");
                Assert.Contains(Localization.SelectAtLeastOnePermission, web.Html(refused, refused.EditNodeSecurityRight(form)));
                refused.ModelState.Clear();

                form.bolRead = true;
                Assert.IsType<JsonResult>(web.Controller<NodeController>("EditNodeSecurityRight").EditNodeSecurityRight(form));
                int id = db.QuerySingle<int>("select intUserNodeRightId from tblUserNodeRight where liRoleId = @roleId and lintClassId = @classId and liPersonId is null", new { roleId, classId });
                var edit = (NodeSecurityRightModel)((PartialViewResult)web.Controller<NodeController>("EditNodeSecurityRight").EditNodeSecurityRight(id, 0, roleId)).Model;
                edit.bolWrite = true;
                web.Controller<NodeController>("EditNodeSecurityRight").EditNodeSecurityRight(edit);
                Assert.True(db.QuerySingle<bool>("select bolWrite from tblUserNodeRight where intUserNodeRightId = @id", new { id }));

                var page = web.Controller<NodeController>("NodeSecurity");
                Assert.Contains("data-key=\"" + id + "\"", web.Html(page, page.NodeSecurity(0, roleId)));

                web.Controller<NodeController>("DeleteNodeSecurityRight").DeleteNodeSecurityRight(id.ToString());
                Assert.Equal(0, db.ExecuteScalar<int>("select count(*) from tblUserNodeRight where liRoleId = @roleId", new { roleId }));

                // A right on an object for objects of all classes: the group's detail names it so.
                string branch = AmRows.Unique("Branch");
                var all = (NodeSecurityRightModel)((PartialViewResult)web.Controller<NodeController>("EditNodeSecurityRight").EditNodeSecurityRight(0, 0, roleId)).Model;
                all.lintNodeId = AmRows.Node(db, branch);
                all.bolRead = true;
                Assert.IsType<JsonResult>(web.Controller<NodeController>("EditNodeSecurityRight").EditNodeSecurityRight(all));
                var groups = web.Controller<GroupsController>("GetDetail");
                Assert.Contains("All classes: " + branch, web.Html(groups, groups.GetDetail(roleId)));
            }
        }

        [Fact]
        public void RightOnAnObjectIsListedWithTheObjectsIcon()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                byte[] svg = System.Text.Encoding.UTF8.GetBytes("<svg id=\"" + AmRows.Unique("icon") + "\"/>");
                int iconId = db.ExecuteScalar<int>("insert into tblIcon (txtDesc, Svg) values ('Rack', @svg); select cast(SCOPE_IDENTITY() as int)", new { svg });
                int nodeId = AmRows.Node(db, AmRows.Unique("Rack"));
                db.Execute("update tblNode set lintIconId = @iconId where intNodeId = @nodeId", new { iconId, nodeId });
                int roleId = db.ExecuteScalar<int>("insert into tRole (sRole, RoleBehaviorId) values (@name, 1); select cast(SCOPE_IDENTITY() as int)", new { name = AmRows.Unique("Team") });
                db.Execute("insert into tblUserNodeRight (lintNodeId, liRoleId, bolRead) values (@nodeId, @roleId, 1)", new { nodeId, roleId });

                var page = web.Controller<NodeController>("NodeSecurity");
                string icon = System.Text.RegularExpressions.Regex.Match(web.Html(page, page.NodeSecurity(0, roleId)), "/Object/Icon[^\"']*\\b" + iconId + "\\b[^\"']*").Value;
                var icons = web.Controller<Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM.ObjectController>("Icon");
                Assert.Equal(svg, ((FileContentResult)Sd.TicketJobsTests.Follow(icons, System.Net.WebUtility.HtmlDecode(icon))).FileContents);
            }
        }

        [Fact]
        public void ClassesWithTemplatesAreSuggestedByNameAndNamedById()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                string name = AmRows.Unique("Scanner");
                int classId = AmRows.Class(db, name), bare = AmRows.Class(db, name + "bare");
                AmRows.Node(db, "Scanner template", classId, template: true);
                var controller = web.Controller<NodeController>("SuggestClassForSectionObject");

                var suggested = (List<SuggestDictModel>)controller.SuggestClassForSectionObject(new SuggestClassModel { Type = "suggestion", Query = name }).Data;
                Assert.Equal(new int?[] { classId }, suggested.Select(s => s.Id));
                var named = (List<SuggestDictModel>)controller.SuggestClassForSectionObject(new SuggestClassModel { Type = "value", Query = classId + "," + bare, Delimiter = "," }).Data;
                Assert.Equal(new[] { name, name + "bare" }, named.Select(s => s.Name));
            }
        }
    }
}
