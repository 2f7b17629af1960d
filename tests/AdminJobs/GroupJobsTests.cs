using System.Linq;
using System.Web.Mvc;
using System.Web.Routing;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.AdminJobs
{
    /// <summary>The administration's groups: listed, made and edited on their form, their members and memberships
    /// added and removed, removed themselves; their pages rendered.</summary>
    public class GroupJobsTests
    {
        private static int Group(SqlConnection db, string name) =>
            db.ExecuteScalar<int>("INSERT INTO tRole (sRole, RoleBehaviorId) VALUES (@name, 1); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { name });

        private static int Person(SqlConnection db, string name) =>
            db.ExecuteScalar<int>("INSERT INTO tPerson (sPerson, sPersonLogin) VALUES (@name, @name); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { name });

        private static int Link(SqlConnection db, int groupId, int memberId) =>
            db.ExecuteScalar<int>("INSERT INTO tRoleRole (liRoleRoleRoleId, liRoleRoleMemberRoleId) VALUES (@groupId, @memberId); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { groupId, memberId });

        private static int Member(SqlConnection db, int groupId, int personId) =>
            db.ExecuteScalar<int>("INSERT INTO tRolePerson (liRolePersonRoleId, liRolePersonPersonId) VALUES (@groupId, @personId); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { groupId, personId });

        [Fact]
        public void GroupIsMadeOnItsFormAndListed()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            string name = AmRows.Unique("Printers team");
            using (var web = new WebRequest())
            {
                var create = web.Controller<GroupController>("Create");
                Assert.Contains("name=\"sRole\"", web.Html(create, create.Create()));
                Assert.IsType<RedirectToRouteResult>(web.Controller<GroupController>("Edit").Edit(new GroupEditModel { sRole = name, sDesc = "Looks after the printers" }));

                var list = web.Controller<GroupsController>("Index");
                var page = Assert.IsType<ViewResult>(list.Index());
                ListFilter.Set(((GroupsModel)page.Model).Grid, "sRole", name);
                string listed = web.Html(list, page);
                Assert.Contains(name, listed);
                Assert.Contains("Looks after the printers", listed);
            }
            Assert.Equal(1, db.QuerySingle<int>("SELECT RoleBehaviorId FROM tRole WHERE sRole = @name", new { name }));
        }

        [Fact]
        public void GroupIsEditedOnItsFormAndShownInItsDetail()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            int id = Group(db, AmRows.Unique("Scanners"));
            using var web = new WebRequest();
            var edit = web.Controller<GroupController>("Edit");
            var form = Assert.IsType<ViewResult>(edit.Edit(id));
            Assert.Contains($"value=\"{id}\"", web.Html(edit, form));
            var model = (GroupEditModel)form.Model;
            model.sDesc = "Scanners of the second floor";
            Assert.IsType<RedirectToRouteResult>(web.Controller<GroupController>("Edit").Edit(model));

            var detail = web.Controller<GroupController>("Index");
            string shown = web.Html(detail, detail.Index(id));
            Assert.Contains("Scanners of the second floor</dd>", shown);
            Assert.Contains($"href=\"/Group/Members/{id}\"", shown);
        }

        [Fact]
        public void PersonAndGroupAreAddedToAGroupsMembersAndRemoved()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            int id = Group(db, AmRows.Unique("Helpdesk"));
            int memberGroup = Group(db, AmRows.Unique("Night shift"));
            string person = AmRows.Unique("Eve");
            int personId = Person(db, person);
            int nightWorker = Person(db, AmRows.Unique("Nick"));
            Member(db, memberGroup, nightWorker);
            using (var web = new WebRequest())
            {
                var popup = web.Controller<GroupController>("AddMember");
                Assert.Contains("name=\"personIds\"", web.Html(popup, popup.AddMember(id)));
                web.Controller<GroupController>("AddMember").AddMember(id, personId.ToString(), memberGroup.ToString());
                // The member group's persons are the group's too.
                Assert.Equal(1, db.ExecuteScalar<int>("SELECT COUNT(*) FROM tRolePerson WHERE liRolePersonRoleId = @id AND liRolePersonPersonId = @nightWorker", new { id, nightWorker }));

                var members = web.Controller<GroupController>("Members");
                var page = Assert.IsType<ViewResult>(members.Members(id));
                string shown = web.Html(members, page);
                Assert.Contains(person, shown);
                Assert.Contains("addMember()", shown);
                var rows = ((GroupMembersModel)page.Model).Grid.InitialSelect(null).Records;
                web.Controller<GroupController>("DeleteMember").DeleteMember(id,
                    string.Join(",", rows.Select(r => r["iRolePersonId"]).Where(v => v != null)),
                    string.Join(",", rows.Select(r => r["iRoleRoleId"]).Where(v => v != null)));
            }
            // Nor are the persons it held through the removed group.
            Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM tRolePerson WHERE liRolePersonRoleId = @id", new { id }));
            Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM tRoleRole WHERE liRoleRoleRoleId = @id", new { id }));
        }

        [Fact]
        public void GroupAndPersonBecomeMembersOfGroupsAndLeaveThem()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            string parent = AmRows.Unique("All staff");
            int parentId = Group(db, parent);
            int id = Group(db, AmRows.Unique("Accounting"));
            int personId = Person(db, AmRows.Unique("Paul"));
            using (var web = new WebRequest())
            {
                var popup = web.Controller<GroupController>("AddMembership");
                Assert.Contains("name=\"roleIds\"", web.Html(popup, popup.AddMembership(id, 0)));
                web.Controller<GroupController>("AddMembership").AddMembership(id, 0, parentId.ToString());
                web.Controller<GroupController>("AddMembership").AddMembership(0, personId, parentId.ToString());

                var membership = web.Controller<GroupController>("Membership");
                var page = Assert.IsType<ViewResult>(membership.Membership(id));
                string shown = web.Html(membership, page);
                Assert.Contains(parent, shown);
                Assert.Contains("addMembershipForGroup()", shown);
                var link = Assert.Single(((GroupMembershipModel)page.Model).Grid.InitialSelect(null).Records)["iRoleRoleId"];
                web.Controller<GroupController>("DeleteMembership").DeleteMembership(id, 0, link.ToString());

                var ofPerson = (GroupMembershipModel)Assert.IsType<ViewResult>(web.Controller<GroupController>("Membership").Membership(0, personId)).Model;
                var membershipRow = Assert.Single(ofPerson.Grid.InitialSelect(null).Records)["iRoleRoleId"];
                web.Controller<GroupController>("DeleteMembership").DeleteMembership(0, personId, membershipRow.ToString());
            }
            Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM tRoleRole WHERE liRoleRoleRoleId = @parentId", new { parentId }));
            Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM tRolePerson WHERE liRolePersonRoleId = @parentId", new { parentId }));
        }

        [Fact]
        public void UsersMembershipCommandOpensThePersonsMembership()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            string group = AmRows.Unique("Drivers");
            int personId = Person(db, AmRows.Unique("Dora"));
            Member(db, Group(db, group), personId);
            using var web = new WebRequest();
            var menu = CommandGroup.SelectedUserGroup(personId, "False,,1").Commands.OfType<RollableCommand>().SelectMany(m => m.Commands);
            var route = new RouteValueDictionary(menu.First(c => c.Action == "Membership").RouteVariables);
            int Bound(string name) => route.ContainsKey(name) ? (int)route[name] : 0;
            var membership = web.Controller<GroupController>("Membership");
            Assert.Contains(group, web.Html(membership, membership.Membership(Bound("id"), Bound("userId"))));
        }

        [Fact]
        public void GroupIsRemovedAndAGroupInUseIsRefused()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            int id = Group(db, AmRows.Unique("Old team"));
            int inUse = Group(db, AmRows.Unique("Folder readers"));
            db.Execute("INSERT INTO DocumentFolderRight (RoleId) VALUES (@inUse)", new { inUse });
            using (var web = new WebRequest())
            {
                Assert.IsType<RedirectToRouteResult>(web.Controller<GroupsController>("Delete").Delete(id.ToString()));
                var refused = Assert.IsType<JsonResult>(web.Controller<GroupsController>("Delete").Delete(inUse.ToString()));
                Assert.Contains(Localization.CannotBeRemoved, refused.Data.ToString());
            }
            Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM tRole WHERE iRoleId = @id", new { id }));
            Assert.Equal(1, db.ExecuteScalar<int>("SELECT COUNT(*) FROM tRole WHERE iRoleId = @inUse", new { inUse }));
        }
    }
}
