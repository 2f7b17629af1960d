/*
 * Provides the web application's IPrincipal, which wraps a Person identity and turns role names
 * into checks on the current person's global and section rights. The static Authenticate overloads
 * build a Person from a login name or from an identity that already exists, authenticate it, then
 * issue a forms-authentication cookie through SetCookie and store a matching session.
 * Deauthenticate undoes both. Current reads the principal from HttpContext.Current.User, and
 * CurrentPerson and CurrentPersonId derive from it. The password helpers check a new password
 * against policy values read from DbProperty and against stored history, and ChangePassword writes
 * the new SHA1 hash and trims that history.
 */
using Mimerex.API.Common;
using static Mimerex.API.Common.Model.Database.RoleBehavior;
using Mimerex.API.Utils;
using Mimerex.Global;
using Mimerex.PortalLibs;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System.Runtime.Remoting;
using System.Web.Routing;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    /// <summary>
    /// Principal assigned to HttpContext.Current.User; most of its per-user state is read through
    /// LocalIdentity rather than kept here.
    /// </summary>
    public class PersonPrincipal : IPrincipal
    {
        /// <summary>
        /// Set once by the constructor; may be null when Current wraps a request with no user.
        /// </summary>
        private IIdentity _identity;

        public PersonPrincipal(IIdentity identity)
        {
            _identity = identity;
        }

        public IIdentity Identity => _identity;

        /// <summary>
        /// Nearly every branch checks the static CurrentPerson or CurrentPersonId, so the result
        /// follows the request's user rather than this instance's identity. "Manager" and
        /// "SectionManager" run the same section-manager check, and any unlisted role name returns
        /// false.
        /// </summary>
        public bool IsInRole(string role)
        {
            switch (role)
            {
                case "Administrator":
                    return CurrentPerson.IsAdmin();
                case "Manager":
                    return PersonRights.IsAnySectionRoleMember(CurrentPersonId, PersonRights.SectionRoles.SectionManager);
                case "SWProfilesManager":
                    return CurrentPerson.HaveGlobalRole(BehaviorId.ApplicationProfilesManager);
                case "AssetAdministrator":
                    return CurrentPerson.HaveGlobalRole(BehaviorId.FullAssetManagementAccess);
                case "AssetManager":
                    return CurrentPerson.HaveGlobalRole(BehaviorId.AssetManagementAccessSelfAddition);
                case "Accountant":
                    return CurrentPerson.HaveGlobalRole(BehaviorId.AccountantRole);
                case "SectionAdmin":
                    return CurrentPerson.HaveGlobalRole(BehaviorId.ChangeSectionAdminRight);
                case "TeamManager":
                    return CurrentPerson.HaveGlobalRole(BehaviorId.TeamManager);
                case "SectionManager":
                    return PersonRights.IsAnySectionRoleMember(CurrentPersonId, PersonRights.SectionRoles.SectionManager);
                case "SectionMainSolver":
                    return PersonRights.IsAnySectionRoleMember(CurrentPersonId, PersonRights.SectionRoles.SectionMainSolver);
                case "OnlyTreeUser":
                    return Current.LocalIdentity.IsOnlyTreeUser;
                case "SettingsManager":
                    return CurrentPerson.HaveGlobalRole(BehaviorId.SettingsManager);
                case "AnyAMRole":
                    return CurrentPerson.HaveAnyAMRole();
                case "SolverTeam":
                    return CurrentPerson.HaveAnySectionAnyRole();
                case "CustomApplicationsManager":
                    return CurrentPerson.IsCustomApplicationsManager();
                case "AssetRelationsManager":
                    return CurrentPerson.HaveGlobalRole(BehaviorId.AssetRelationsManager);
                case "AssetRelationsReader":
                    return CurrentPerson.HaveGlobalRole(BehaviorId.AssetRelationsReader);
                case "ContactManager":
                    return CurrentPerson.HaveGlobalRole(BehaviorId.ContactManager);
                case "CanReadDocumentFolder":
                    return AMDocumentsController.UserCanReadAnyDocumentFolder();
                case "CanReadLicenses":
                    return CurrentPerson.UserCanReadAnyLicenses();
                case "CanModifyLicenses":
                    return CurrentPerson.UserCanModifyAnyLicenses();
                case "SoftwareLicensesManager":
                    return CurrentPerson.HaveGlobalRole(BehaviorId.SoftwareLicensesManager);
                default:
                    return false;
            }
        }

        public static int Authenticate(string usernameFull, string password, bool infiniteLogin, bool checkPasswordExpiration = false, bool suppressLoginResult = false)
        {
            string name, domain = null;
            string[] parts = usernameFull.Split('\\');
            if (parts.Length == 2)
            {
                domain = parts[0];
                name = parts[1];
            }
            else
            {
                name = usernameFull;
                if (!usernameFull.Contains('@'))
                    domain = DbProperty.Authentication_DefaultDomain;
            }
            Person implicitIdentity = new Person(name, domain);
            // A null password is passed as an empty string, and suppressLoginResult is passed
            // negated.
            bool authenticated = implicitIdentity.Authenticate(false, password ?? "", !suppressLoginResult);
            // Expiry is checked only for people with no sPersonAdGuid, and the -1 return comes
            // before SetCookie, so an expired password gets no cookie or session.
            if (authenticated && checkPasswordExpiration && string.IsNullOrEmpty(implicitIdentity.Details.sPersonAdGuid) && PasswordExpired(implicitIdentity.Details.iPersonId))
                return -1;
            if (authenticated)
            {
                SetCookie(implicitIdentity, infiniteLogin);
                implicitIdentity.SetSession();
            }
            return authenticated ? implicitIdentity.Details.iPersonId : 0;
        }

        /// <summary>
        /// Takes no password and ignores the Authenticate result: the cookie and session are issued
        /// unconditionally. It also replaces HttpContext.Current.User, so later reads of Current in
        /// the same request see the new principal.
        /// </summary>
        public static int Authenticate(IIdentity originalIdentity, string username, bool infiniteLogin, bool checkPasswordExpiration = false, bool suppressLoginResult = false)
        {
            Person implicitIdentity = new Person(username);
            implicitIdentity.SetType(originalIdentity);
            implicitIdentity.Authenticate(true, null, !suppressLoginResult);
            SetCookie(implicitIdentity, infiniteLogin);
            implicitIdentity.SetSession();
            HttpContext.Current.User = new PersonPrincipal(implicitIdentity);
            return implicitIdentity.Details.iPersonId;
        }

        /// <summary>
        /// Reissues the cookie only for an identity that is already authenticated, and writes a
        /// successful-login record unless suppressed.
        /// </summary>
        public void ForceCookie(bool infiniteLogin = false, bool suppressLoginResult = false)
        {
            if (this.Identity.IsAuthenticated)
            {
                PersonPrincipal.SetCookie(this.LocalIdentity, infiniteLogin);
                if (!suppressLoginResult)
                    this.LocalIdentity.LogSuccessfulLogin();
            }
        }

        /// <summary>
        /// Builds the expiry time, then writes a forms ticket and stores a server session with the
        /// same expiry and session id. AutoLogoutMinutes counts only within 1..5256000, which is
        /// ten 365-day years. Infinite login always gets one month. Otherwise 30 gives now + 30
        /// minutes, while 0, a negative value or anything beyond the range gives four hours.
        /// </summary>
        private static void SetCookie(Person identity, bool infiniteLogin)
        {
            DateTime cookieExpiration;
            int autoLogoutMinutes = DbProperty.AutoLogoutMinutes;
            if (autoLogoutMinutes > 0 && autoLogoutMinutes < 60 * 24 * 365 * 10 + 1)
                cookieExpiration = 
                    infiniteLogin
                    ? DateTime.Now.AddMonths(1)
                    : DateTime.Now.AddMinutes(autoLogoutMinutes);
            else
                cookieExpiration = 
                    infiniteLogin
                    ? DateTime.Now.AddMonths(1)
                    : DateTime.Now.AddHours(4);

            // A fresh GUID per cookie goes into the ticket's user data and into SaveNewSession,
            // tying this cookie to its stored session record. The ticket name is "DOMAIN\name", or
            // just the name when the domain is null.
            var sessionId = Guid.NewGuid();
            var ticketString = FormsAuthentication.Encrypt(new FormsAuthenticationTicket(1, (identity.Domain == null ? "" : identity.Domain + "\\") + identity.Name, DateTime.Now, cookieExpiration, infiniteLogin, sessionId.ToString()));
            HttpCookie cookie = new HttpCookie(FormsAuthentication.FormsCookieName, ticketString);
            cookie.HttpOnly = true;
            // Without infinite login no Expires is set, so the browser treats it as a session
            // cookie; the ticket itself still carries the expiry.
            if (infiniteLogin)
                cookie.Expires = cookieExpiration;
            // The Secure flag is set only when the current request arrived over HTTPS.
            if (System.Web.HttpContext.Current.Request.IsSecureConnection)
                cookie.Secure = true;
            if (!string.IsNullOrEmpty(FormsAuthentication.CookieDomain))
                cookie.Domain = FormsAuthentication.CookieDomain;
            System.Web.HttpContext.Current.Response.Cookies.Add(cookie);
            identity.SaveNewSession(cookieExpiration, sessionId);
        }

        /// <summary>
        /// Only removes the forms cookie; unlike Deauthenticate, it leaves the stored session and
        /// the Person session state alone.
        /// </summary>
        public static void ClearAuthentication()
        {
            FormsAuthentication.SignOut();
        }

        /// <summary>
        /// Requires Identity to be a Person, because the explicit cast on the last step throws
        /// otherwise.
        /// </summary>
        public void Deauthenticate()
        {
            FormsAuthentication.SignOut();
            LocalIdentity.RemoveSession();
            ((Person) this.Identity).ClearSession();
        }

        /// <summary>
        /// Runs on the ambient ConnectionScope's legacy connection and transaction.
        /// </summary>
        public static bool PasswordExpired(int personId)
        {
            using var scope = ConnectionScope.Get();
            return Mimerex.PortalLibs.WebPerson.IsPasswordExpired(personId, scope.LegacyConnection, scope.LegacyTransaction);
        }

        /// <summary>
        /// Collects every failed rule as a ModelState error and returns false if any failed. The
        /// minimum-age rule is the exception: it returns straight away, so no other rule runs after
        /// it fails.
        /// </summary>
        public static bool ValidateNewPassword(ModelStateDictionary ModelState, int personId, string NewPassword)
        {
            bool isOK = true;

            int minDays = DbProperty.PasswordMinimumAgeDays;
            int minLen = DbProperty.PasswordMinimumLength;
            bool complexity = DbProperty.PasswordComplexity;
            int histCount = DbProperty.PasswordHistoryCount;

            using var scope = ConnectionScope.Get();

            if (minDays > 0)
            {
                // SQL Server DATEDIFF(DAY, …) counts day boundaries from now to the last change
                // plus minDays + 1. For example, minDays 2 with the last change yesterday gives
                // yesterday + 3 = two days from now, so days is 2 and the change is refused. With
                // no history row, FirstOrDefault yields 0 and the rule passes.
                int days = scope.Connection.Query<int>("select top 1 datediff(DAY, GETUTCDATE(), dateadd(day, @minDays, SinceDate)) needDays from PersonPasswordHistory where PersonId = @PersonId order by SinceDate desc", new { minDays = minDays + 1, PersonId = personId }, scope.Transaction).FirstOrDefault();
                if (days > 0)
                {
                    isOK = false;
                    ModelState.AddModelError("", string.Format(Localization.CantSetPasswordYet, days));
                    return false;
                }
            }

            // Complexity raises the minimum length to 6, and the message shows the larger
            // requirement. For example, minLen 4 with complexity demands 6, while minLen 8 demands
            // 8.
            if (NewPassword.Length < minLen || (complexity && NewPassword.Length < 6))
            {
                isOK = false;
                ModelState.AddModelError("", string.Format(Localization.CantSetPassword_Length, Math.Max(minLen, complexity ? 6 : 1)));
            }

            // At least three of four character groups are required: upper case, lower case, digit,
            // and any other character. "abc123" has only lower case and digits, two groups, so it
            // fails; "Abc123" has three and passes.
            if (complexity)
            {
                int cnt = 0;
                if (NewPassword.Any(char.IsUpper)) cnt++;
                if (NewPassword.Any(char.IsLower)) cnt++;
                if (NewPassword.Any(char.IsDigit)) cnt++;
                if (NewPassword.Any(ch => !char.IsLetterOrDigit(ch))) cnt++;
                if (cnt < 3)
                {
                    isOK = false;
                    ModelState.AddModelError("", Localization.CantSetPassword_CharGroup);
                }

                var person = Models.Database.tPerson.Get(personId);
                // A null separator array splits on whitespace, so each word of the full name is
                // checked separately.
                var personNames = new List<string>(person.sPerson.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
                if (!string.IsNullOrEmpty(person.sPersonLogin)) personNames.Add(person.sPersonLogin.Substring(person.sPersonLogin.LastIndexOf(@"\") + 1));
                // Each name part is compared case-insensitively both as written and with
                // diacritics stripped. Only the first match adds an error.
                foreach (var p in personNames)
                    if (NewPassword.Contains(p, StringComparison.CurrentCultureIgnoreCase) || NewPassword.Contains(StringLib.StripDiacritics(p), StringComparison.CurrentCultureIgnoreCase))
                    {
                        isOK = false;
                        ModelState.AddModelError("", Localization.CantSetPassword_Name);
                        break;
                    }
            }

            if (histCount > 0)
            {
                var histQuery = @"select TOP (@histCount) Password from PersonPasswordHistory where PersonId = @personId order by SinceDate desc";
                // Compares the SHA1 of the new password with the histCount most recent stored
                // hashes.
                foreach (var history in scope.Connection.Query<string>(histQuery, new { personId, histCount }, scope.Transaction))
                    if (WebPerson.CalculateSha1(NewPassword) == history)
                    {
                        isOK = false;
                        ModelState.AddModelError("", Localization.CantSetPassword_History);
                        break;
                    }
            }

            return isOK;
        }

        /// <summary>
        /// Performs no policy checks itself. ValidateNewPassword is the separate step that checks
        /// the policy. All statements share the scope's transaction.
        /// </summary>
        public static void ChangePassword(int personId, string newPassword)
        {
            using var scope = ConnectionScope.Get();
            var NewHash = WebPerson.CalculateSha1(newPassword);
            scope.Connection.Execute(@"
                    UPDATE tPerson SET sPersonPswd = @Password WHERE iPersonId = @PersonId", new { PersonId = personId, Password = NewHash }, scope.Transaction);
            
            scope.Connection.Execute(@"
                    INSERT INTO PersonPasswordHistory (SinceDate, PersonId, [Password]) VALUES (GETUTCDATE(), @PersonId, @Password)", new { PersonId = personId, Password = NewHash }, scope.Transaction);

            int histCount = DbProperty.PasswordHistoryCount;
            if (histCount < 1) histCount = 1;
            // Keeps only the newest histCount rows for the person. histCount is forced to at least
            // 1, so the row just inserted always survives.
            scope.Connection.Execute(@"DELETE FROM PersonPasswordHistory WHERE PersonId = @personId AND id not in(select TOP (@histCount) id from PersonPasswordHistory where PersonId = @personId order by SinceDate desc)", new { personId, histCount }, scope.Transaction);            
            
            // The audit record deliberately logs empty original and new values. Any exception
            // while building or writing it is swallowed, so it does not propagate to the caller
            // after the password is stored.
            try
            {
                var person = Models.Database.tPerson.Get(personId);
                var keyValuePairs = new List<KeyValuePair<string, string>>()
                {
                    new KeyValuePair<string, string>("Name", person.sPerson),
                    new KeyValuePair<string, string>("ID", person.iPersonId.ToString()),
                    new KeyValuePair<string, string>("Property name", "sPersonPswd"),
                    new KeyValuePair<string, string>("Original value", ""),
                    new KeyValuePair<string, string>("New value", ""),
                };
                AuditLog.LogAuditRecord(AuditLog.MessageType.Edit, keyValuePairs);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Never null: when Identity is not a Person, including null, each call returns a new empty
        /// Person.
        /// </summary>
        public Person LocalIdentity
        {
            get
            {
                return this.Identity is Person ? (Person)this.Identity : new Person("");
            }
        }

        /// <summary>
        /// When the request user is not a PersonPrincipal, or there is no HttpContext, each call
        /// wraps that identity, possibly null, in a new principal rather than caching it.
        /// </summary>
        public static PersonPrincipal Current
        {
            get
            {
                return HttpContext.Current != null && HttpContext.Current.User != null && HttpContext.Current.User is PersonPrincipal
                    ? (PersonPrincipal)HttpContext.Current.User : new PersonPrincipal(HttpContext.Current?.User?.Identity);
            }
        }

        /// <summary>
        /// Reads the Details of the person behind Current, so it reflects whichever user the
        /// request carries.
        /// </summary>
        public static tPerson CurrentPerson
        {
            get { return Current.LocalIdentity.Details; }
        }

        public static int CurrentPersonId
        {
            get
            {
                return CurrentPerson.iPersonId;
            }
        }

        public bool InsiderPreview
        {
            // Both the global InsiderPreview setting and the person's InsiderPreview role must be
            // present.
            get { return DbProperty.InsiderPreview && CurrentPerson.HaveGlobalRole(BehaviorId.InsiderPreview, false); }
        }

        public bool IsShared
        {
            get { return LocalIdentity.Details.bPersonShared; }
        }

        public bool IsTeamManager
        {
            get { return LocalIdentity.Details.IsTeamManager(); }
        }

        /// <summary>
        /// LocalIdentity never returns null, so in practice the result depends only on
        /// IsAuthenticated.
        /// </summary>
        private bool IdentityCheck()
        {
            if (LocalIdentity == null) return false;
            if (!LocalIdentity.IsAuthenticated) return false;

            return true;
        }

        /// <summary>
        /// Vyhodnotí při každé líné inicializaci
        /// </summary>
        public int UserNodeId { get { return LocalIdentity.UserNodeId; } }
        /// <summary>
        /// Vyhodnotí při každé líné inicializaci
        /// </summary>
        public string UserNodeName { get { return LocalIdentity.UserNodeName; } }

        /// <summary>
        /// Returns true if user is a member of OnlyTree group
        /// </summary>
        public bool IsOnlyTreeUser
        {
            get { return LocalIdentity.IsOnlyTreeUser; }
        }

        public string ApplicationName
        {
            get
            {
                // A missing or empty AppName setting falls back to the localized product name.
                if (string.IsNullOrEmpty(ConfigurationManager.AppSettings["AppName"]))
                    return Localization.MIMEREX;
                else
                    return ConfigurationManager.AppSettings["AppName"];
            }
        }
    }
}
