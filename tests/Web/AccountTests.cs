using System;
using System.Linq;
using System.Web.Mvc;
using System.Web.Security;
using Dapper;
using Mimerex.API.Common;
using Mimerex.PortalLibs;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Xunit;

namespace Mimerex.Tests.Web
{
    /// <summary>Sign-in, password changes and log out (AccountController, PersonController.ChangePassword).</summary>
    public class AccountTests
    {
        /// <summary>A person of the login with the password, as the administration stores one (SHA-1 of it).</summary>
        internal static string NewPerson(string password)
        {
            var login = "acc" + Guid.NewGuid().ToString("N").Substring(0, 12);
            using (new WebRequest())
            using (var scope = ConnectionScope.Get())
                scope.Connection.Execute("INSERT INTO tPerson (sPerson, sPersonLogin, sPersonPswd) VALUES (@name, @login, @password)",
                    new { name = "Test " + login, login, password = WebPerson.CalculateSha1(password) }, scope.Transaction);
            return login;
        }

        private static T Query<T>(string sql, object args)
        {
            using (var scope = ConnectionScope.Get())
                return scope.Connection.QuerySingle<T>(sql, args, scope.Transaction);
        }

        private static bool PasswordIs(string login, string password) =>
            Query<string>("SELECT sPersonPswd FROM tPerson WHERE sPersonLogin = @login", new { login }) == WebPerson.CalculateSha1(password);

        /// <summary>A post to the sign-in page: each a request of its own, with the controller it gets.</summary>
        private static ActionResult SignIn(Func<AccountController, ActionResult> post, Action<WebRequest> check = null)
        {
            using (var web = new WebRequest())
            {
                var result = post(web.Controller<AccountController>("Login"));
                check?.Invoke(web);
                return result;
            }
        }

        [Fact]
        public void SignInWithThePasswordOpensASessionAndAWrongOneIsRefused()
        {
            var login = NewPerson("Secret12");
            SignIn(account => Assert.IsType<ViewResult>(account.Login(new LoginModel { Username = login, Password = "wrong" }, null)),
                web => Assert.DoesNotContain(FormsAuthentication.FormsCookieName, web.Context.Response.Cookies.AllKeys));

            FormsAuthenticationTicket ticket = null;
            var redirect = Assert.IsType<RedirectToRouteResult>(SignIn(account => account.Login(new LoginModel { Username = login, Password = "Secret12" }, "//elsewhere"),
                web => ticket = FormsAuthentication.Decrypt(web.Context.Response.Cookies[FormsAuthentication.FormsCookieName].Value)));
            Assert.Equal("Home", redirect.RouteValues["controller"]);
            Assert.Equal(login, ticket.Name.Split('\\').Last());
            Assert.Equal(1, Query<int>("SELECT COUNT(*) FROM WebAppActiveSession s JOIN tPerson p ON p.iPersonId = s.PersonId WHERE p.sPersonLogin = @login AND s.TicketGUID = @guid",
                new { login, guid = new Guid(ticket.UserData) }));
        }

        [Fact]
        public void SignInFormOfAFirstVisitHoldsTheTokenOfTheCookieItSets()
        {
            using (var web = new WebRequest())
            {
                var account = web.Controller<AccountController>("Login");
                string form = System.Text.RegularExpressions.Regex.Match(web.Html(account, account.Login((string)null)),
                    "<form.*?name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]*)\"", System.Text.RegularExpressions.RegexOptions.Singleline).Groups[1].Value;
                System.Web.Helpers.AntiForgery.Validate(web.Context.Response.Cookies["__RequestVerificationToken"].Value, form);
            }
        }

        [Fact]
        public void ExpiredPasswordIsChangedAtSignIn()
        {
            var login = NewPerson("Old-pass1");
            int maxAge = DbProperty.PasswordMaximumAgeDays;
            DbProperty.PasswordMaximumAgeDays = 30;
            try
            {
                using (var scope = ConnectionScope.Get())
                    scope.Connection.Execute("INSERT INTO PersonPasswordHistory (SinceDate, PersonId, [Password]) SELECT DATEADD(day, -60, GETUTCDATE()), iPersonId, sPersonPswd FROM tPerson WHERE sPersonLogin = @login",
                        new { login }, scope.Transaction);
                var change = Assert.IsType<ViewResult>(SignIn(account => account.Login(new LoginModel { Username = login, Password = "Old-pass1" }, null)));
                Assert.Equal("LoginChangePassword", change.ViewName);

                var mismatch = Assert.IsType<ViewResult>(SignIn(account => account.Login(new LoginChangePasswordModel { Username = login, CurrentPassword = "Old-pass1", NewPassword = "New-pass2", NewPasswordAgain = "New-pass3" }, null)));
                Assert.Equal("LoginChangePassword", mismatch.ViewName);
                Assert.True(PasswordIs(login, "Old-pass1"));

                Assert.IsType<RedirectResult>(SignIn(account => account.Login(new LoginChangePasswordModel { Username = login, CurrentPassword = "Old-pass1", NewPassword = "New-pass2", NewPasswordAgain = "New-pass2" }, "/Ticket")));
                Assert.True(PasswordIs(login, "New-pass2"));
            }
            finally
            {
                DbProperty.PasswordMaximumAgeDays = maxAge;
            }
        }

        [Fact]
        public void SignedInPersonChangesHisPasswordGivingTheCurrentOne()
        {
            var login = NewPerson("Current1");
            using (var web = new WebRequest(login))
            {
                var person = web.Controller<PersonController>("ChangePassword");
                var refused = person.ChangePassword(new ChangePasswordModel { CurrentPassword = "wrong", NewPassword = "Next-one2", NewPasswordAgain = "Next-one2" });
                Assert.Contains(Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.IncorrectPassword, web.Html(person, refused));

                var done = Assert.IsType<RedirectToRouteResult>(person.ChangePassword(new ChangePasswordModel { CurrentPassword = "Current1", NewPassword = "Next-one2", NewPasswordAgain = "Next-one2" }));
                Assert.Equal("Settings", done.RouteValues["action"]);
                Assert.True(PasswordIs(login, "Next-one2"));
            }
        }

        [Fact]
        public void PasswordChangeSaveCommandClicksTheFormsOwnButton()
        {
            using (var web = new WebRequest(NewPerson("Button1")))
            {
                var person = web.Controller<PersonController>("ChangePassword");
                string html = web.Html(person, person.ChangePassword());
                Assert.Contains("onclick=\"$(&#39;.btn-primary&#39;).click();return(false);\"", html);
                Assert.Matches("<form[^>]*action=\"/Person/ChangePassword\".*<input type=\"submit\" class=\"btn-primary\".*</form>", html.Replace("\n", " "));
            }
        }

        [Fact]
        public void NewPasswordMustKeepTheRules()
        {
            var login = NewPerson("Rules1");
            using (var web = new WebRequest(login))
            {
                int minLength = DbProperty.PasswordMinimumLength, history = DbProperty.PasswordHistoryCount;
                bool complexity = DbProperty.PasswordComplexity;
                DbProperty.PasswordMinimumLength = 8;
                DbProperty.PasswordComplexity = true;
                DbProperty.PasswordHistoryCount = 2;
                try
                {
                    int id = web.Person.Details.iPersonId;
                    PersonPrincipal.ChangePassword(id, "Former-pass1");
                    PersonPrincipal.ChangePassword(id, "Later-pass2");

                    var state = new ModelStateDictionary();
                    Assert.False(PersonPrincipal.ValidateNewPassword(state, id, "short"));
                    Assert.Equal(2, state[""].Errors.Count); // too short, one group of characters
                    state = new ModelStateDictionary();
                    Assert.False(PersonPrincipal.ValidateNewPassword(state, id, "X-" + login + "-9"));
                    Assert.Single(state[""].Errors); // holds the login
                    state = new ModelStateDictionary();
                    Assert.False(PersonPrincipal.ValidateNewPassword(state, id, "Former-pass1"));
                    Assert.Single(state[""].Errors); // used before
                    Assert.True(PersonPrincipal.ValidateNewPassword(new ModelStateDictionary(), id, "Fresh-pass3"));

                    PersonPrincipal.ChangePassword(id, "Third-pass3");
                    Assert.Equal(2, Query<int>("SELECT COUNT(*) FROM PersonPasswordHistory WHERE PersonId = @id", new { id }));
                    Assert.True(PersonPrincipal.ValidateNewPassword(new ModelStateDictionary(), id, "Former-pass1"));
                }
                finally
                {
                    DbProperty.PasswordMinimumLength = minLength;
                    DbProperty.PasswordComplexity = complexity;
                    DbProperty.PasswordHistoryCount = history;
                }
            }
        }

        [Fact]
        public void PersonWhoseNameHasADoubleSpaceChangesHisPasswordUnderTheComplexityRule()
        {
            var login = NewPerson("Spaced1");
            using (var scope = ConnectionScope.Get())
                scope.Connection.Execute("UPDATE tPerson SET sPerson = 'Jane  Doe' WHERE sPersonLogin = @login", new { login }, scope.Transaction);
            bool complexity = DbProperty.PasswordComplexity;
            DbProperty.PasswordComplexity = true;
            try
            {
                using (var web = new WebRequest(login))
                {
                    var person = web.Controller<PersonController>("ChangePassword");
                    var result = person.ChangePassword(new ChangePasswordModel { CurrentPassword = "Spaced1", NewPassword = "Next-one2", NewPasswordAgain = "Next-one2" });
                    Assert.True(result is RedirectToRouteResult, WebRequest.Errors(person));
                    Assert.True(PasswordIs(login, "Next-one2"));
                }
            }
            finally
            {
                DbProperty.PasswordComplexity = complexity;
            }
        }

        [Fact]
        public void LogOutEndsTheSession()
        {
            var login = NewPerson("Leave1");
            string cookie = null;
            Assert.IsType<RedirectToRouteResult>(SignIn(account => account.Login(new LoginModel { Username = login, Password = "Leave1" }, null),
                web => cookie = web.Context.Response.Cookies[FormsAuthentication.FormsCookieName].Value));
            var guid = new Guid(FormsAuthentication.Decrypt(cookie).UserData);
            using (var web = new WebRequest(login))
            {
                web.Context.Request.Cookies.Add(new System.Web.HttpCookie(FormsAuthentication.FormsCookieName, cookie));
                var result = Assert.IsType<RedirectToRouteResult>(web.Controller<AccountController>("Logout").Logout());
                Assert.Equal("Login", result.RouteValues["action"]);
                Assert.Equal(0, Query<int>("SELECT COUNT(*) FROM WebAppActiveSession WHERE TicketGUID = @guid", new { guid }));
                Assert.Null(web.Context.Session[Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Person.IdentitySessionKey]);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task MailboxSignInOfAServiceTakesOnlyTheStateThatTheSessionsLinkGave()
        {
            string state;
            using (new WebRequest())
                state = AccountController.EwsDelegatedState(Sd.ServiceDesk.SectionId);
            using (var web = new WebRequest(queryString: "code=given&state=" + System.Web.HttpUtility.UrlEncode(state)))
            {
                var refused = await Assert.ThrowsAsync<CustomHttpException>(() => web.Controller<AccountController>("LoginEwsDelegatedEndpoint").LoginEwsDelegatedEndpoint());
                Assert.Equal(403, refused.GetHttpCode());
            }
        }
    }
}
