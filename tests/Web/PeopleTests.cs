using System;
using System.Linq;
using System.Web.Mvc;
using Dapper;
using Mimerex.PortalLibs;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Organizations;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using Mimerex.Tests.AdminJobs;
using Xunit;

namespace Mimerex.Tests.Web
{
    /// <summary>The administration of users, their rights in sections, organizations and custom items.</summary>
    public class PeopleTests
    {
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 10);

        private static int Insert(string sql, object args = null)
        {
            using (var scope = ConnectionScope.Get())
                return scope.Connection.ExecuteScalar<int>(sql + "; SELECT CAST(SCOPE_IDENTITY() AS int)", args, scope.Transaction);
        }

        private static T Query<T>(string sql, object args = null)
        {
            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<T>(sql, args, scope.Transaction).SingleOrDefault();
        }

        /// <summary>Posts the user form (a request of its own) and gives the person's id from the redirect.</summary>
        private static int PostUser(EditUserViewModel model, string form = "")
        {
            using (var web = new WebRequest(queryString: form))
            {
                var controller = web.Controller<UserController>("Edit");
                var result = controller.Edit(model, false);
                var redirect = Assert.IsType<RedirectToRouteResult>(result);
                return (int)redirect.RouteValues["id"];
            }
        }

        [Fact]
        public void UserIsCreatedEditedHiddenAndRemoved()
        {
            EditUserViewModel model;
            using (var web = new WebRequest())
                model = (EditUserViewModel)Assert.IsType<ViewResult>(web.Controller<UserController>("Create").Create()).Model;
            var login = Unique("user");
            model.sPerson = "New User";
            model.sPersonLogin = login;
            model.sPersonEmail = login + "@example.com";
            model.sPersonPersonalNumber = login;
            int id = PostUser(model);
            var created = tPerson.Get(id);
            Assert.Equal(login, created.sPersonLogin);
            Assert.Equal(login + "@example.com", created.sPersonEmail);

            using (var web = new WebRequest())
            {
                var edit = web.Controller<UserController>("Edit");
                var form = Assert.IsType<ViewResult>(edit.Edit(id));
                Assert.Contains($"value=\"{login}@example.com\"", web.Html(edit, form));
                model = (EditUserViewModel)form.Model;

                var detail = web.Controller<UserController>("Index");
                Assert.Contains(login + "</dd>", web.Html(detail, detail.Index(id)));
                var users = web.Controller<UsersController>("GetDetail");
                Assert.Contains(login + "@example.com</dd>", web.Html(users, users.GetDetail(id)));
                var list = web.Controller<UsersController>("Index");
                var page = Assert.IsType<ViewResult>(list.Index());
                ListFilter.Set(((UsersModel)page.Model).grid, "sPersonPersonalNumber", login);
                Assert.Contains(login, web.Html(list, page));
            }
            Assert.Equal("New User", model.sPerson);
            model.sPersonPhone = "+420 123";
            Assert.Equal(id, PostUser(model));
            Assert.Equal("+420 123", tPerson.Get(id).sPersonPhone);
            Assert.Equal(login + "@example.com", tPerson.Get(id).sPersonEmail);

            using (var web = new WebRequest())
            {
                var users = web.Controller<UserController>("ShowOrHide");
                users.ShowOrHide(id, true, true);
                Assert.True(tPerson.Get(id).bHidden);
                users.RemoveOrRecover(id, true, false);
                Assert.NotNull(Query<DateTime?>("SELECT dPersonRemoved FROM tPerson WHERE iPersonId = @id", new { id }));
                web.Controller<UsersController>("RemoveOrRecover").RemoveOrRecover(id + ",", false);
                Assert.Null(Query<DateTime?>("SELECT dPersonRemoved FROM tPerson WHERE iPersonId = @id", new { id }));
            }
        }

        /// <summary>
        /// A request for the action as a link or a form of another site sends it, without the page's anti-forgery token: as a GET
        /// the site's invoker finds no action (404), as a post the action's filters refuse it.
        /// </summary>
        internal static void RefusesRequestsWithoutToken(Controller controller, string action)
        {
            var invoker = new Invoker();
            var context = controller.ControllerContext;
            context.HttpContext.Request.RequestType = "GET";
            Assert.Null(invoker.Find(context, action));
            context.HttpContext.Request.RequestType = "POST";
            var posted = invoker.Find(context, action);
            Assert.NotNull(posted);
            Assert.Throws<HttpAntiForgeryException>(() =>
            {
                foreach (var filter in invoker.AuthorizationFilters(context, posted).OfType<ValidateAntiForgeryTokenAttribute>())
                    filter.OnAuthorization(new AuthorizationContext(context, posted));
            });
        }

        /// <summary>As the site's (async) invoker selects an action for the request's method, and the action's filters.</summary>
        private sealed class Invoker : System.Web.Mvc.Async.AsyncControllerActionInvoker
        {
            public ActionDescriptor Find(ControllerContext context, string action) => FindAction(context, GetControllerDescriptor(context), action);

            public System.Collections.Generic.IList<IAuthorizationFilter> AuthorizationFilters(ControllerContext context, ActionDescriptor action) => GetFilters(context, action).AuthorizationFilters;
        }

        [Fact]
        public void UserIsRemovedOrHiddenOnlyByAPostWithThePagesToken()
        {
            using (var web = new WebRequest())
            {
                RefusesRequestsWithoutToken(web.Controller<UserController>("RemoveOrRecover"), "RemoveOrRecover");
                RefusesRequestsWithoutToken(web.Controller<UserController>("ShowOrHide"), "ShowOrHide");
                RefusesRequestsWithoutToken(web.Controller<UsersController>("RemoveOrRecover"), "RemoveOrRecover");
                RefusesRequestsWithoutToken(web.Controller<UsersController>("Hide"), "Hide");
                RefusesRequestsWithoutToken(web.Controller<UsersController>("Show"), "Show");
            }
        }

        [Fact]
        public void AdministratorSetsAUsersPassword()
        {
            var login = AccountTests.NewPerson("First-one1");
            using (var web = new WebRequest())
            {
                int id = Query<int>("SELECT iPersonId FROM tPerson WHERE sPersonLogin = @login", new { login });
                var users = web.Controller<UserController>("SetPassword");
                Assert.Contains($"name=\"PersonId\" type=\"hidden\" value=\"{id}\"", web.Html(users, users.SetPassword(id)));
                var form = Assert.IsType<PartialViewResult>(users.SetPassword(new SetPasswordModel { PersonId = id, NewPassword = "Given-one2", NewPasswordAgain = "Given-one3" }));
                Assert.Contains(Localization.PasswordMismatch, web.Html(users, form));

                Assert.IsType<JsonResult>(users.SetPassword(new SetPasswordModel { PersonId = id, NewPassword = "Given-one2", NewPasswordAgain = "Given-one2" }));
                using (var scope = ConnectionScope.Get())
                    Assert.True(WebPerson.CheckPassword(id, "Given-one2", scope.LegacyConnection, scope.LegacyTransaction));
            }
        }

        [Fact]
        public void UserGetsTheSettingsProfileOfAnother()
        {
            using (var web = new WebRequest())
            {
                int model = Insert("INSERT INTO tPerson (sPerson) VALUES ('Model person')"), user = Insert("INSERT INTO tPerson (sPerson) VALUES ('Profiled person')");
                using (var scope = ConnectionScope.Get())
                    scope.Connection.Execute("INSERT INTO ProfileValue (PersonId, ValueName, StringValue, [Backup]) VALUES (@model, 'Grid.Tickets', 'model state', 0), (@user, 'Grid.Own', 'own state', 0)", new { model, user }, scope.Transaction);

                var profile = web.Controller<UserController>("SetProfile");
                Assert.Contains("Profiled person", web.Html(profile, profile.SetProfile(user)));
                Assert.Contains(Localization.FillInThisField, web.Html(profile, profile.SetProfile(new SetProfileModel { PersonId = user, ModelPersonId = 0 })));
                Assert.IsType<JsonResult>(web.Controller<UserController>("SetProfile").SetProfile(new SetProfileModel { PersonId = user, ModelPersonId = model }));

                using (var scope = ConnectionScope.Get())
                    Assert.Equal(new[] { "Grid.Tickets=model state" }, scope.Connection.Query<string>("SELECT ValueName + '=' + StringValue FROM ProfileValue WHERE PersonId = @user", new { user }, scope.Transaction));
            }
        }

        [Fact]
        public void ManagerPickerOffersColleaguesButNotTheUsersSubordinates()
        {
            string name = Unique("Staff"), field;
            int user, colleague, subordinate;
            using (var web = new WebRequest())
            {
                user = Insert("INSERT INTO tPerson (sPerson, sPersonLogin) VALUES (@user, @user)", new { user = name + " user" });
                colleague = Insert("INSERT INTO tPerson (sPerson, sPersonLogin) VALUES (@colleague, @colleague)", new { colleague = name + " colleague" });
                subordinate = Insert("INSERT INTO tPerson (sPerson, sPersonLogin, liPersonManagerPersonId) VALUES (@subordinate, @subordinate, @user)", new { subordinate = name + " subordinate", user });
                var users = web.Controller<UserController>("Edit");
                field = System.Text.RegularExpressions.Regex.Match(web.Html(users, users.Edit(user)), "<input[^>]*name=\"liPersonManagerPersonId\"[^>]*>").Value;
            }
            // Asked as the form's picker asks (its address and values, the typed part of the name).
            string Attribute(string attribute) => System.Web.HttpUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(field, attribute + "=\"([^\"]*)\"").Groups[1].Value);
            var fields = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, object>>(Attribute("data-suggest-with"));
            fields["Type"] = "suggestion";
            fields["Query"] = name;
            string answer;
            using (var web = new WebRequest())
                answer = ProfileTests.Ask(web, Attribute("data-suggest"), fields);
            Assert.Contains("\"Id\":" + colleague + ",", answer);
            Assert.DoesNotContain("\"Id\":" + subordinate + ",", answer);
            Assert.DoesNotContain("\"Id\":" + user + ",", answer);
        }

        [Fact]
        public void UserGetsRightsInTheChosenSections()
        {
            using (var web = new WebRequest())
            {
                int person = Insert("INSERT INTO tPerson (sPerson) VALUES ('Section solver')");
                int requesters = Insert("INSERT INTO tRole (sRole, RoleBehaviorId) VALUES (@name, 1)", new { name = Unique("requesters") });
                int first = Insert("INSERT INTO tHdSection (sHdSection) VALUES ('Rights one')"), second = Insert("INSERT INTO tHdSection (sHdSection) VALUES ('Rights two')");
                const int personRight = 2;

                var rights = web.Controller<RightsController>("EditRight");
                var refused = Assert.IsType<PartialViewResult>(rights.EditRight(new EditRightsModel { Type = personRight, IsPerson = true, liHdSectionRightsPersonId = person, RequesterRoleId = requesters }));
                Assert.True(rights.ModelState.ContainsKey("sectionsGrid"));

                rights = web.Controller<RightsController>("EditRight");
                rights.ModelState.Clear();
                Assert.IsType<JsonResult>(rights.EditRight(new EditRightsModel
                {
                    Type = personRight, IsPerson = true, liHdSectionRightsPersonId = person, SectionIds = first + "," + second,
                    RequesterRoleId = requesters, bHdSectionRightsSolver = true
                }));
                // The person's rights list shows each section with its own icon.
                byte[] content = System.Text.Encoding.UTF8.GetBytes("<svg id=\"" + Unique("icon") + "\"/>");
                int iconId = Insert("INSERT INTO LibraryIcon (Name, Content) VALUES ('Rights', @content)", new { content });
                using (var scope = ConnectionScope.Get())
                    scope.Connection.Execute("UPDATE tHdSection SET LibraryIconId = @iconId WHERE iHdSectionId = @first", new { iconId, first }, scope.Transaction);
                var list = web.Controller<RightsController>("UserRights");
                string icon = System.Text.RegularExpressions.Regex.Match(web.Html(list, list.UserRights(person)), "/Section/Icon[^\"']*\\b" + iconId + "\\b[^\"']*").Value;
                var section = web.Controller<SectionController>("Icon");
                Assert.Equal(content, ((FileContentResult)Sd.TicketJobsTests.Follow(section, System.Net.WebUtility.HtmlDecode(icon))).FileContents);
                using (var scope = ConnectionScope.Get())
                {
                    var ids = scope.Connection.Query<int>("SELECT iHdSectionRightsId FROM tHdSectionRights WHERE liHdSectionRightsPersonId = @person AND bHdSectionRightsSolver = 1 AND RequesterRoleId = @requesters ORDER BY liHdSectionRightsHdSectionId",
                        new { person, requesters }, scope.Transaction).ToList();
                    Assert.Equal(2, ids.Count);

                    rights.DeleteMultipleRights(string.Join(",", ids));
                    Assert.Equal(0, scope.Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM tHdSectionRights WHERE liHdSectionRightsPersonId = @person", new { person }, scope.Transaction));
                }
            }
        }

        [Fact]
        public void OrganizationIsCreatedWithAnAddressAndItsNameIsKeptUnique()
        {
            var name = Unique("Org ");
            OrganizationModel model;
            using (var web = new WebRequest())
                model = (OrganizationModel)Assert.IsType<ViewResult>(web.Controller<OrganizationController>("Create").Create()).Model;
            model.sAccount = name;
            model.Email = "office@example.com";
            model.Address = new tAddress { Street = "Main 1", City = "Brno" };
            int id;
            using (var web = new WebRequest())
                id = (int)Assert.IsType<RedirectToRouteResult>(web.Controller<OrganizationController>("Edit").Edit(model, false)).RouteValues["id"];

            var stored = OrganizationModel.GetOrganization(id);
            Assert.Equal(name, stored.sAccount);
            Assert.Equal("office@example.com", stored.Email);
            Assert.Equal("Brno", stored.Address.City);

            using (var web = new WebRequest())
            {
                var organization = web.Controller<OrganizationController>("Index");
                Assert.Contains("Brno", web.Html(organization, organization.Index(id)));
                Assert.Contains("office@example.com", web.Html(organization, organization.Detail(id)));
                var edit = web.Controller<OrganizationController>("Edit");
                Assert.Contains("name=\"Address.Street\" type=\"text\" value=\"Main 1\"", web.Html(edit, edit.Edit(id)));
                var address = web.Controller<OrganizationController>("Address");
                Assert.Contains("name=\"Address2.City\" type=\"text\" value=\"Olomouc\"", web.Html(address, address.Address("{\"City\":\"Olomouc\"}", 2)));

                var again = web.Controller<OrganizationController>("Edit");
                var copy = OrganizationModel.GetOrganization(0);
                copy.sAccount = name.ToUpper();
                Assert.Contains(Localization.OrganizationNameAlreadyTaken, web.Html(again, again.Edit(copy, false)));
            }

            using (var web = new WebRequest())
            {
                int worker = Insert("INSERT INTO tPerson (sPerson, liAccountId) VALUES ('Worker', @id)", new { id });
                var organizations = web.Controller<OrganizationController>("Delete");
                organizations.Delete(id.ToString());
                Assert.NotNull(OrganizationModel.GetOrganization(id).dRemoved);
                Assert.NotNull(Query<DateTime?>("SELECT dPersonRemoved FROM tPerson WHERE iPersonId = @worker", new { worker }));
                organizations.Recover(id.ToString());
                Assert.Null(OrganizationModel.GetOrganization(id).dRemoved);
            }
        }

        [Fact]
        public void CustomItemOfUsersIsCreatedAndHoldsAUsersValue()
        {
            var column = Unique("Badge");
            CustomItemEditModel item;
            using (var web = new WebRequest())
                item = (CustomItemEditModel)Assert.IsType<ViewResult>(web.Controller<CustomItemController>("Create").Create()).Model;
            item.sTable = "tPersonCust";
            item.sColumn = column;
            item.sTitle = "Badge " + column;
            item.DbTypeName = "nvarchar";
            item.Length = 40;
            using (var web = new WebRequest())
            {
                var items = web.Controller<CustomItemController>("Edit");
                var redirect = Assert.IsType<RedirectToRouteResult>(items.Edit(item, false));
                Assert.True((int)redirect.RouteValues["id"] > 0);
            }
            using (var web = new WebRequest())
            {
                Assert.Equal("nvarchar", tColumn.GetByTableName(column, "tPersonCust").Type);
                var twice = web.Controller<CustomItemController>("Edit");
                Assert.Contains(Localization.ColumnExists, web.Html(twice, twice.Edit(new CustomItemEditModel { sTable = "tPersonCust", sColumn = column, sTitle = "Other title", DbTypeName = "nvarchar", Length = 40 }, false)));
            }

            EditUserViewModel user;
            using (var web = new WebRequest())
                user = (EditUserViewModel)Assert.IsType<ViewResult>(web.Controller<UserController>("Create").Create()).Model;
            user.sPerson = "Badge holder";
            int id = PostUser(user, "customCols." + column + ".Value=B-42");
            using (var web = new WebRequest())
            {
                Assert.Equal("B-42", tPerson.Get(id).CustomColumns.GetValues().Single(v => v.Column.sColumn == column).Value);
                var edit = web.Controller<UserController>("Edit");
                Assert.Contains($"name=\"customCols.{column}.Value\" type=\"text\" value=\"B-42\"", web.Html(edit, edit.Edit(id)));
            }
        }
    }
}
