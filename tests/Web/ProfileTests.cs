using System;
using System.Web.Mvc;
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
    }
}
