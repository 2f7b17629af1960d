using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using System.Web.Mvc.Async;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Xunit;

namespace Mimerex.Tests.Web
{
    /// <summary>A person's detail (Person/Detail: its header and tabs, loaded from the controller's actions) and the team manager's edit of a person.</summary>
    public class ProfileTests
    {
        /// <summary>The detail's header and general tab as the detail page loads them.</summary>
        private static string Detail(int id)
        {
            using (var web = new WebRequest())
            {
                var person = web.Controller<PersonController>("GetDetailHeader");
                string header = web.Html(person, person.GetDetailHeader(id, null));
                person = web.Controller<PersonController>("GetDetailContent");
                return header + web.Html(person, person.GetDetailContent(id, "general"));
            }
        }

        [Fact]
        public void OwnDetailShowsTheNameAndLogin()
        {
            int id;
            using (var web = new WebRequest())
            {
                var person = web.Controller<PersonController>("Detail");
                Assert.Contains("<title>Administrator</title>", web.Html(person, person.Detail(null, null)));
                id = web.Person.Details.iPersonId;
            }
            Assert.Contains("<td>admin</td>", Detail(id));
        }

        [Fact]
        public void TeamManagerCreatesAPersonAndEditsHisPhone()
        {
            var login = "team" + Guid.NewGuid().ToString("N").Substring(0, 10);
            EditPersonModel model;
            int id;
            using (var web = new WebRequest())
                model = (EditPersonModel)Assert.IsType<ViewResult>(web.Controller<PersonController>("Create").Create()).Model;
            model.sPerson = "Member " + login;
            model.sPersonLogin = login;
            using (var web = new WebRequest())
                id = (int)Assert.IsType<RedirectToRouteResult>(web.Controller<PersonController>("Edit").Edit(model)).RouteValues["id"];

            using (var web = new WebRequest())
            {
                var person = web.Controller<PersonController>("Edit");
                var form = Assert.IsType<ViewResult>(person.Edit(id));
                Assert.Contains("value=\"" + login + "\"", web.Html(person, form));
                model = (EditPersonModel)form.Model;
            }
            model.sPersonPhone = "+420 555 " + id;
            using (var web = new WebRequest())
                Assert.IsType<RedirectToRouteResult>(web.Controller<PersonController>("Edit").Edit(model));
            Assert.Contains("+420 555 " + id, Detail(id));
        }

        [Fact]
        public void TeamManagerRemovesAPersonOnlyByAPostWithThePagesToken()
        {
            using (var web = new WebRequest())
                PeopleTests.RefusesRequestsWithoutToken(web.Controller<PersonController>("Delete"), "Delete");
        }

        [Fact]
        public void NotificationsSettingsListTheServicesOfTheSolver()
        {
            string name = "Notified " + Guid.NewGuid().ToString("N").Substring(0, 10);
            byte[] content = System.Text.Encoding.UTF8.GetBytes("<svg id=\"" + Guid.NewGuid().ToString("N") + "\"/>");
            int iconId;
            using (var web = new WebRequest())
            {
                using (var scope = ConnectionScope.Get())
                {
                    iconId = scope.Connection.ExecuteScalar<int>("INSERT INTO LibraryIcon (Name, Content) VALUES ('Notified', @content); SELECT CAST(SCOPE_IDENTITY() AS int)", new { content }, scope.Transaction);
                    int section = scope.Connection.ExecuteScalar<int>("INSERT INTO tHdSection (sHdSection, TicketTypeId, TileColor, LibraryIconId) VALUES (@name, @ProcessId, 43775, @iconId); SELECT CAST(SCOPE_IDENTITY() AS int)",
                        new { name, Sd.ServiceDesk.ProcessId, iconId }, scope.Transaction);
                    scope.Connection.Execute("INSERT INTO tHdSectionRights (liHdSectionRightsHdSectionId, liHdSectionRightsPersonId, bHdSectionRightsSolver) VALUES (@section, @AdminId, 1)",
                        new { section, Sd.ServiceDesk.AdminId }, scope.Transaction);
                }
                var person = web.Controller<PersonController>("NotificationsSettings");
                string html = web.Html(person, person.NotificationsSettings());
                Assert.Contains(name, html);
                // The service is shown with its own icon.
                string icon = System.Text.RegularExpressions.Regex.Match(html, "/Section/Icon[^\"']*\\b" + iconId + "\\b[^\"']*").Value;
                var icons = web.Controller<Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin.SectionController>("Icon");
                Assert.Equal(content, ((FileContentResult)Sd.TicketJobsTests.Follow(icons, System.Net.WebUtility.HtmlDecode(icon))).FileContents);
            }
        }

        [Fact]
        public void ChosenSignaturesEditCommandOpensItsForm()
        {
            using (var web = new WebRequest())
            {
                int id;
                using (var scope = ConnectionScope.Get())
                    id = scope.Connection.ExecuteScalar<int>("INSERT INTO tEmailSignature (sEmailSignature, EmailSignatureHtml, liEmailSignaturePersonId) VALUES ('Regards', '<p>Regards</p>', @AdminId); SELECT CAST(SCOPE_IDENTITY() AS int)",
                        new { Sd.ServiceDesk.AdminId }, scope.Transaction);
                var commands = CommandsWrapper.SetCommands(CommandsForPage.SignatureSelect, id.ToString());
                Assert.Equal(id, ((SignatureModel)((ViewResult)Sd.TicketJobsTests.Follow(web.Controller<PersonController>(), commands, "EditSignature")).Model).Signature.iEmailSignatureId);
            }
        }

        [Fact]
        public void SubordinatesTabListsTheTimeZoneOfASubordinate()
        {
            string login = "manager" + Guid.NewGuid().ToString("N").Substring(0, 8);
            int managerId, subordinateId;
            using (var web = new WebRequest())
            using (var scope = ConnectionScope.Get())
            {
                int account = scope.Connection.ExecuteScalar<int>("INSERT INTO tAccount (sAccount) VALUES (@login); SELECT CAST(SCOPE_IDENTITY() AS int)", new { login }, scope.Transaction);
                managerId = scope.Connection.ExecuteScalar<int>("INSERT INTO tPerson (sPerson, sPersonLogin, liAccountId) VALUES (@login, @login, @account); SELECT CAST(SCOPE_IDENTITY() AS int)",
                    new { login, account }, scope.Transaction);
                subordinateId = scope.Connection.ExecuteScalar<int>(@"INSERT INTO tPerson (sPerson, liAccountId, liPersonManagerPersonId, TimeZone)
VALUES ('Subordinate', @account, @managerId, 'Europe/Prague'); SELECT CAST(SCOPE_IDENTITY() AS int)", new { account, managerId }, scope.Transaction);
            }
            using (var web = new WebRequest(login))
            {
                // The tab's grid with its time zone column shown (a column that the person adds to the grid's view).
                var grid = new Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Persons.SubordinatesGrid(managerId);
                grid.ActiveView.Columns.Add(new Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Column(grid.Columns.Single(d => d.Id == "TimeZoneName")));
                var rows = grid.InitialSelect(null).Records;
                Assert.Equal("(UTC+01:00) Prague", rows.Single(r => Convert.ToInt32(r["iPersonId"]) == subordinateId)["TimeZoneName"]);
            }
        }

        [Fact]
        public void AbsenceListsThoseWhoseDelegateThePersonIsAsRowsToSetOutOfOffice()
        {
            using (var web = new WebRequest())
            {
                int id;
                using (var scope = ConnectionScope.Get())
                    id = scope.Connection.ExecuteScalar<int>("INSERT INTO tPerson (sPerson, liPersonDelegatePersonId) VALUES ('Delegating', @AdminId); SELECT CAST(SCOPE_IDENTITY() AS int)",
                        new { Sd.ServiceDesk.AdminId }, scope.Transaction);
                var person = web.Controller<PersonController>("OutOfOffice");
                Assert.Contains("data-key=\"" + id + "\"", web.Html(person, person.OutOfOffice()));
            }
        }

        [Fact]
        public void AbsenceDelegateIsAColleagueFoundByPartOfHisNameAndNamedById()
        {
            string login = "absent" + Guid.NewGuid().ToString("N").Substring(0, 8), colleague = "Colleague " + login;
            int colleagueId;
            using (var web = new WebRequest())
            using (var scope = ConnectionScope.Get())
            {
                int account = scope.Connection.ExecuteScalar<int>("INSERT INTO tAccount (sAccount) VALUES (@login); SELECT CAST(SCOPE_IDENTITY() AS int)", new { login }, scope.Transaction);
                scope.Connection.Execute("INSERT INTO tPerson (sPerson, sPersonLogin, liAccountId) VALUES (@login, @login, @account)", new { login, account }, scope.Transaction);
                colleagueId = scope.Connection.ExecuteScalar<int>("INSERT INTO tPerson (sPerson, sPersonLogin, liAccountId) VALUES (@colleague, @colleague, @account); SELECT CAST(SCOPE_IDENTITY() AS int)",
                    new { colleague, account }, scope.Transaction);
            }
            string field;
            using (var web = new WebRequest(login))
            {
                var person = web.Controller<PersonController>("OutOfOffice");
                field = Regex.Match(web.Html(person, person.OutOfOffice()), "<input[^>]*name=\"Delegate\"[^>]*>").Value;
            }
            // The delegate's field names its picker: the action and the values that its script sends with each ask.
            string Attribute(string name) => HttpUtility.HtmlDecode(Regex.Match(field, name + "=\"([^\"]*)\"").Groups[1].Value);
            string Ask(params (string name, object value)[] asked)
            {
                var fields = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(Attribute("data-suggest-with"));
                foreach (var value in asked)
                    fields[value.name] = value.value;
                using (var web = new WebRequest(login))
                    return ProfileTests.Ask(web, Attribute("data-suggest"), fields);
            }
            // Typed: part of the colleague's name; on load: the name of the id chosen.
            Assert.Contains("\"Id\":" + colleagueId + ",\"Name\":\"" + colleague + "\"", Ask(("Type", "suggestion"), ("Query", login.Substring(3))));
            Assert.Equal(colleague, Newtonsoft.Json.Linq.JArray.Parse(Ask(("Type", "value"), ("Query", colleagueId.ToString()), ("Delimiter", ",")))[0]["Name"].ToString());
        }

        /// <summary>
        /// A picker's ask (site.js, shared/SUGGEST.md): the action at the field's address, posted with the fields as the request's
        /// form, called with its parameters bound from them as MVC binds them; its answer as the site writes it. One ask to a
        /// request (MVC keeps the form it read first).
        /// </summary>
        internal static string Ask(WebRequest web, string address, IDictionary<string, object> fields)
        {
            var form = (NameValueCollection)Activator.CreateInstance(typeof(HttpRequest).Assembly.GetType("System.Web.WebROCollection"), true);
            foreach (var value in fields)
                form.Add(value.Key, value.Value is bool ? value.Value.ToString().ToLowerInvariant() : Convert.ToString(value.Value));
            typeof(HttpRequest).GetMethod("SetForm", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(web.Context.Request, new object[] { form });
            web.Context.Request.RequestType = "POST";
            var path = address.Trim('/').Split('/');
            var type = typeof(PersonController).Assembly.GetTypes().Single(t => t.Name == path[0] + "Controller" && typeof(Controller).IsAssignableFrom(t));
            var controller = (Controller)typeof(WebRequest).GetMethod("Controller").MakeGenericMethod(type).Invoke(web, new object[] { path[1] });
            return web.Html(controller, new Invoker().Call(controller.ControllerContext));
        }

        /// <summary>As the site's (async) invoker finds and binds an action; the action itself is called (its filters are not run), a task's result awaited.</summary>
        private sealed class Invoker : AsyncControllerActionInvoker
        {
            public ActionResult Call(ControllerContext context)
            {
                var action = FindAction(context, GetControllerDescriptor(context), (string)context.RouteData.Values["action"]);
                var values = GetParameterValues(context, action);
                var method = (action as ReflectedActionDescriptor)?.MethodInfo ?? ((TaskAsyncActionDescriptor)action).TaskMethodInfo;
                object result = method.Invoke(context.Controller, action.GetParameters().Select(p => values[p.ParameterName]).ToArray());
                return (ActionResult)(result is System.Threading.Tasks.Task task ? task.GetType().GetProperty("Result").GetValue(task) : result);
            }
        }
    }
}
