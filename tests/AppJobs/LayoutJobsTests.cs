using System.Web.Mvc;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.AppJobs
{
    /// <summary>The layout's header (Views/Shared/_Layout.cshtml): the menus of the page's area and the welcome notice.</summary>
    public class LayoutJobsTests
    {
        [Fact]
        public void MenusLinkThePersonalAndAdministrationPagesAndTheMoreGroup()
        {
            using (var web = new WebRequest())
            {
                var applications = web.Controller<ApplicationsController>();
                string html = web.Html(applications, applications.Index());
                foreach (var page in new[] { "/Person/Settings", "/Account/Logout", "/Users", "/Groups", "/Settings", "/License", "/" })
                    Assert.Contains("<a href=\"" + page + "\">", html);
                Assert.Contains("<li class=\"active\">\n            <a href=\"/Applications\">", html.Replace("\r", ""));

                // A service desk page: the More group holds the administration.
                var person = web.Controller<PersonController>("Detail");
                Assert.Contains("<a href=\"/Administration\">", web.Html(person, person.Detail(null, null)));
            }
        }

        [Fact]
        public void PageOpenedWithoutNavigationShowsNoMenu()
        {
            using (var web = new WebRequest())
            {
                var application = web.Controller<ApplicationController>("Edit");
                string html = web.Html(application, application.Edit(new EditAppViewModel(), false));
                Assert.Contains("name=\"Name\"", html);
                Assert.DoesNotContain("<nav class=\"menu", html);
                Assert.DoesNotContain("/Account/Logout", html);
            }
        }

        [Fact]
        public void WelcomeNoticeShowsUntilItsCloseStoresTheVersion()
        {
            string login;
            using (var connection = AmRows.Open())
                login = AmRows.Person(connection, AmRows.Unique("welcome"));
            string Detail()
            {
                using (var web = new WebRequest(login))
                {
                    var person = web.Controller<PersonController>("Detail");
                    return web.Html(person, person.Detail(null, null));
                }
            }

            Assert.Contains("<p class=\"welcome\">", Detail());
            using (var web = new WebRequest(login))
                Assert.IsType<JsonResult>(web.Controller<PersonController>("SetWelcomePageVersion").SetWelcomePageVersion());
            // The notice is looked up once a day for a person: the next day's look.
            CacheUtil.RemoveItem("CheckDbVersion");
            Assert.DoesNotContain("<p class=\"welcome\">", Detail());
        }
    }
}
