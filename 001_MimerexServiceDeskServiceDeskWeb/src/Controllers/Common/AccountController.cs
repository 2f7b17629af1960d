/*
 * Handles sign-in, sign-out and account lookups for the web app. Password sign-in posts to one of
 * two Login overloads, one of which also replaces an expired password. Both pass the credentials
 * to PersonPrincipal, apply the CAPTCHA and delay checks of the model's LoginProtection, and
 * redirect only to local paths. Microsoft sign-in is a round trip: LoginMicrosoft stores a
 * one-time nonce in the application cache and sends the browser to the authorize endpoint, and
 * LoginMicrosoftEndpoint validates the returned id token, uses up the nonce, and then signs the
 * person in or offers UserRegister. EwsDelegatedState and LoginEwsDelegatedEndpoint pair up the
 * same way through a session value to store a service's mailbox tokens, and the Suggest actions
 * answer autocomplete queries as JSON.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.UI;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.Common.Model;
using Mimerex.API.Utils;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using Mimerex.API.Internal;
using Microsoft.Identity.Client;
using Dapper;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
	public class AccountController : Infrastructure.Controller
    {
        public AccountController() : base("", AppIds.SD)
        {

        }

        public ActionResult Index()
        {
            return View();
        }

		[AllowAnonymous]
        public ActionResult Login(string returnUrl)
        {
			// The return URL goes to the view so the login form can post it back to one of the
			// POST overloads below.
			ViewBag.ReturnUrl = returnUrl;
			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/login");

			return View(new Models.LoginModel());
        }



		/// <summary>
		/// Both POST overloads share the action name Login; each carries RequireMode with a
		/// different value, loginOnly here and changePassword on the overload that replaces an
		/// expired password.
		/// </summary>
		[AllowAnonymous]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [RequireMode("loginOnly")]
        public ActionResult Login(Models.LoginModel model, string returnUrl)
        {
			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/login");

			if (ModelState.IsValid)
			{
				// The CAPTCHA check runs before any credential check, so a failed CAPTCHA returns
				// the form without trying the password.
				if (model.LoginProtection.UseCAPTCHA)
				{
					var response = Request["g-recaptcha-response"];
					if (!model.LoginProtection.Validate(response))
					{
						ModelState.AddModelError("", Localization.CAPTCHA);
						return View(model);
					}
				}

				// The returned id drives the branches below: -1 leads to the expired-password
				// form, a positive id is a signed-in person, and any other value falls through to
				// the generic invalid-login error.
				int personId = PersonPrincipal.Authenticate(model.Username, model.Password, model.InfiniteLogin, true);
				// ProcessDelay runs before the result is acted on, and it is told only whether the
				// attempt succeeded.
				model.LoginProtection.ProcessDelay(personId > 0);

				if (personId == -1)
                {
                    ModelState.AddModelError(string.Empty, Localization.PasswordExpired);

					// Po zmene hesla su povodne (stale) hesla naraz vsade neplatne, 
					// preto nemame na strane servera zachytene heslo "old"
					ViewBag.ReturnUrl = returnUrl;
					// The expired-password form is prefilled with the username and InfiniteLogin
					// choice only; the current password must be typed again.
					var login = new LoginChangePasswordModel() {
						Username = model.Username,
						InfiniteLogin = model.InfiniteLogin
					};

					return View("LoginChangePassword", login);
				}
				else if (personId > 0)
				{
					// Only a local path of more than one character that starts with a single slash
					// is followed. For example, "/Tickets/5" is redirected to, while "/", "//host"
					// and "/\host" all go to Home/Index.
					if (Url.IsLocalUrl(returnUrl) && returnUrl.Length > 1 && returnUrl.StartsWith("/")
						&& !returnUrl.StartsWith("//") && !returnUrl.StartsWith("/\\"))
					{
						return Redirect(returnUrl);
					}
					else
					{
						return RedirectToAction("Index", "Home");
					}
				}
			}

            // Reached both when the model is invalid and when the id is 0 or below but not -1.
            ModelState.AddModelError(string.Empty, Localization.InvalidLoginPassword);
            return View(model);
        }

        [AllowAnonymous]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [RequireMode("changePassword")]
        public ActionResult Login(LoginChangePasswordModel model, string returnUrl)
        {
			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/login");

			if (ModelState.IsValid)
            {
				if (model.LoginProtection.UseCAPTCHA)
				{
					var response = Request["g-recaptcha-response"];
					if (!model.LoginProtection.Validate(response))
					{
						ModelState.AddModelError("", Localization.CAPTCHA);
						return View("LoginChangePassword", model);
					}
				}

				// Authentication happens before the new-password checks, so the delay bookkeeping
				// on the next line counts this attempt even when the new passwords later turn out
				// not to match.
				int personId = PersonPrincipal.Authenticate(model.Username, model.CurrentPassword, model.InfiniteLogin, suppressLoginResult: false);
				model.LoginProtection.ProcessDelay(personId > 0);
				
				// On a mismatch of the two new passwords the sign-in just made is cleared, so the
				// person does not leave this form signed in with the expired password.
				if (model.NewPassword != model.NewPasswordAgain)
                {
					PersonPrincipal.ClearAuthentication();
					ModelState.AddModelError("NewPasswordAgain", Localization.PasswordMismatch);
					return View("LoginChangePassword", model);
				}
				else if (personId > 0)
                {
					// Null new passwords become empty strings, so ValidateNewPassword and
					// ChangePassword never receive null.
					model.NewPassword = model.NewPassword ?? "";
					model.NewPasswordAgain = model.NewPasswordAgain ?? "";

					// ValidateNewPassword writes its own errors into ModelState, so no error is
					// added here; the sign-in is still cleared before the form is shown again.
					if (!PersonPrincipal.ValidateNewPassword(ModelState, personId, model.NewPassword))
                    {
						PersonPrincipal.ClearAuthentication();
						return View("LoginChangePassword", model);
					}

					PersonPrincipal.ChangePassword(personId, model.NewPassword);

					// Same local-path rule as the plain Login action: a multi-character path with
					// a single leading slash, otherwise Home/Index.
					if (Url.IsLocalUrl(returnUrl) && returnUrl.Length > 1 && returnUrl.StartsWith("/")
						&& !returnUrl.StartsWith("//") && !returnUrl.StartsWith("/\\"))
					{
						return Redirect(returnUrl);
					}
					else
					{
						return RedirectToAction("Index", "Home");
					}
				}
			}

			// Also reached when the current password is wrong and the new passwords match, because
			// personId is then not positive.
			ModelState.AddModelError(string.Empty, Localization.InvalidLoginPassword);
			return View("LoginChangePassword", model);
        }



		public ActionResult LoginIntegrated()
        {
			// Builds the principal from the identity IIS already authenticated and forces the
			// app's auth cookie for it.
			var pp = new PersonPrincipal(System.Web.HttpContext.Current.User.Identity);
			pp.ForceCookie(suppressLoginResult: true);

            // FormsAuthentication.GetRedirectUrl returns the ReturnUrl from the query string or,
            // without one, the configured default URL; the false argument asks for a
            // non-persistent cookie.
            var url = System.Web.Security.FormsAuthentication.GetRedirectUrl(Request.ServerVariables["LOGON_USER"], false);
            return Redirect(url);
        }

        [AllowAnonymous]
        public ActionResult MixedModeLogin()
        {
            var ip = HttpContext.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
            if (!string.IsNullOrEmpty(ip))
            {
                ip = ip.Split(',')[0].Trim();
            }
            else
            {
                ip = HttpContext.Request.ServerVariables["REMOTE_ADDR"];
            }

            // Clients inside the integrated IP range go to Windows sign-in; all others go to the
            // password form. In both cases ReturnUrl is URL-encoded and passed along when the
            // request has one.
            if (Infrastructure.Person.IntegratedIpRangeContains(ip))
            {
                // MixedModeIntegratedRedirect in app settings can replace the default integrated
                // sign-in URL; a blank value keeps the default.
                var url = System.Configuration.ConfigurationManager.AppSettings["MixedModeIntegratedRedirect"];
                if (string.IsNullOrWhiteSpace(url))
                    url = "~/Account/LoginIntegrated";

                return Request.Params.AllKeys.Contains("ReturnUrl")
                    ? Redirect(url + "?ReturnUrl=" + HttpUtility.UrlEncode(Request.Params["ReturnUrl"]))
                    : Redirect(url);
            }
            else
            {
                return Request.Params.AllKeys.Contains("ReturnUrl")
                    ? Redirect("~/Account/Login?ReturnUrl=" + HttpUtility.UrlEncode(Request.Params["ReturnUrl"]))
                    : Redirect("~/Account/Login");
            }
        }

        [AllowAnonymous]
        public ActionResult LoginMicrosoft()
        {
            // Without a configured tenant the request goes to the "common" endpoint, so accounts
            // from any Microsoft Entra tenant can sign in.
            var tenantId = AzureADHelper.GetTenantId();
            if (string.IsNullOrEmpty(tenantId)) {
                //Multi-tenant
                tenantId = "common";
            }
            var appId = DbProperty.AzureApplicationId;
            var uri = new UriBuilder("https://login.microsoftonline.com/" + tenantId + "/oauth2/v2.0/authorize");
            // A ReturnUrl containing skip_prompt=true asks for silent sign-in, and skip_hint
            // becomes the login hint. For example, "/Home?skip_prompt=true&skip_hint=jo" adds
            // "&prompt=none&login_hint=jo".
            var skipprompt = Request.Params["ReturnUrl"]?.Contains("skip_prompt=true") == true;
            string skipPromptKeyValue = String.Empty;
            if (skipprompt) {
                skipPromptKeyValue = "&prompt=none";
                var skip_hint = HttpUtility.ParseQueryString(Request.Params["ReturnUrl"])?.Get("skip_hint");
                skipPromptKeyValue += !string.IsNullOrEmpty(skip_hint) ? "&login_hint=" + skip_hint : "";
            }

            // 32 random bytes give the nonce; the same value goes into the request and into the
            // cache key, and LoginMicrosoftEndpoint removes that entry when the token comes back.
            var nonceBytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(nonceBytes);
            var nonce = HttpServerUtility.UrlTokenEncode(nonceBytes);
            // The cache entry has an absolute expiry of the session timeout in minutes, so a
            // sign-in left unfinished longer than that fails at the endpoint.
            HttpRuntime.Cache.Insert("AADLoginNonce_" + nonce, nonce, null, DateTime.UtcNow.AddMinutes(Session.Timeout), System.Web.Caching.Cache.NoSlidingExpiration);

            // response_type code+id_token with form_post makes the authority POST both the id
            // token and an authorization code back, which is why the endpoint reads Request.Form.
            // The scope ends in the application id plus "/.default", and state carries ReturnUrl
            // through the round trip.
            uri.Query = "client_id=" + AzureADHelper.GetClientId() + "&response_type=code+id_token"
                + "&redirect_uri=" + HttpUtility.UrlEncode(AzureADHelper.GetRedirectUri()) + skipPromptKeyValue
                + "&response_mode=form_post&scope=offline_access+openid+email+profile+" + appId 
                + "/.default&state=" + HttpUtility.UrlEncode(Request.Params["ReturnUrl"])
                + "&nonce=" + HttpUtility.UrlEncode(nonce);

            var url = uri.Uri.ToString();
            return Redirect(url);
        }

        [AllowAnonymous]
        public ActionResult LoginMicrosoftEndpoint() {
            // The admin consent flow returns here with admin_consent in the query; the presence of
            // an error key chooses between the two result views.
            if (bool.TrueString.Equals(Request.QueryString["admin_consent"], StringComparison.OrdinalIgnoreCase)) {
                if (Request.QueryString.AllKeys.Contains("error")) {
                    return View("AdminConsentError");
                }
                else {
                    return View("AdminConsentOK");
                }
            }
            else {
                var token = Request.Form["id_token"];
                var code = Request.Form["code"];
                // ValidateToken throws if the signature, audience, issuer (when a tenant is set)
                // or lifetime check fails, so nothing below runs for a rejected token.
                ClaimsPrincipal tokenValidation = ValidateToken(token);

                string tokenNonce = tokenValidation.FindFirst("nonce")?.Value;
                // Cache.Remove returns null when the key is absent, so a nonce that was never
                // issued, has expired or was already used is refused. Because the entry is removed
                // here, each nonce works only once.
                if (string.IsNullOrEmpty(tokenNonce) || HttpRuntime.Cache.Remove("AADLoginNonce_" + tokenNonce) == null)
                    throw new Exception("Invalid login nonce.");

                var tPerson = GetPersonFromClaimsPrincipal(tokenValidation);
                if (tPerson == null) {
                    // AllowRegistration works as a counter of remaining self-registrations. While
                    // it is above zero an unknown user gets the registration form, which carries
                    // the raw id token to UserRegister.
                    if (DbProperty.AllowRegistration > 0) {
                        return View("UserRegistration", new Models.UserRegistration() {
                            LoginToken = token
                        });
                    } else {
                        throw new Exception("The user was not found in the database.");
                    }
                } else {
                    PersonPrincipal.Authenticate(tokenValidation.Identity, tPerson.sPersonLogin, true, suppressLoginResult: false);
                    // The authorization code is redeemed for the signed-in person right after
                    // authentication, using the same redirect URI that was sent in the authorize
                    // request.
                    UserToken.RedeemAuthorizationCode(tPerson.iPersonId, code, AzureADHelper.GetRedirectUri());

                    // state holds the ReturnUrl sent by LoginMicrosoft, and the same single-slash
                    // local-path rule decides whether it is followed.
                    string redirectState = Request.Form["state"];
                    if (string.IsNullOrWhiteSpace(redirectState)) {
                        return RedirectToAction("Index", "Home");
                    } else if (Url.IsLocalUrl(redirectState) && redirectState.Length > 1 && redirectState.StartsWith("/")
                        && !redirectState.StartsWith("//") && !redirectState.StartsWith("/\\")) {
                        return Redirect(redirectState);
                    } else {
                        return RedirectToAction("Index", "Home");
                    }
                }
            }
        }

        [AllowAnonymous]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult UserRegister(Models.UserRegistration model)
        {
            // The counter and token are checked again on the POST because the form can be posted
            // without going through LoginMicrosoftEndpoint.
            if (DbProperty.AllowRegistration <= 0)
                throw new Exception("User registration is not allowed");

            if (string.IsNullOrWhiteSpace(model.LoginToken))
                throw new Exception("Login token expected");

            // The token from the form is validated again, including its lifetime, so a
            // registration form left open past the token's expiry fails here.
            ClaimsPrincipal tokenValidation = ValidateToken(model.LoginToken);
            var azureTenantId = AzureADHelper.GetTenantId();
            string name = tokenValidation.FindFirst("name")?.Value;
            string login = tokenValidation.FindFirst("preferred_username")?.Value;
            string email = tokenValidation.FindFirst(ClaimTypes.Email)?.Value;
            // The object identifier claim is stored on the new person and is the value
            // GetPersonFromClaimsPrincipal matches at later sign-ins.
            string azureUserObjectId = tokenValidation.FindFirst("http://schemas.microsoft.com/identity/claims/objectidentifier")?.Value;

            using (var scope = ConnectionScope.Get())
            {
                // Tenant registration, person creation, role membership, the SCIM user and the
                // counter decrement all happen inside one transaction.
                scope.BeginTransaction();

                // With no tenant configured, the registering user's own tenant id from the token
                // is stored as the tenant.
                if (string.IsNullOrEmpty(azureTenantId))
                {
                    string azureAdTenantId = tokenValidation.FindFirst("http://schemas.microsoft.com/identity/claims/tenantid")?.Value;
                    RegisterTenant(azureAdTenantId);
                }

                int iPersonId = Mimerex.API.Common.Person.Create(name, login, email, null, null, azureUserObjectId);

                // Every self-registered person is added to the system role with default behavior.
                tRole personRole = Role.GetSystemRole(RoleBehavior.BehaviorId.Default);
                Mimerex.API.Common.Person.AddToGroup(iPersonId, new List<int> {
                personRole.iRoleId
            });

                Dictionary<tblKind.KindCode, string> userProperties = new Dictionary<tblKind.KindCode, string>
            {
                { tblKind.KindCode.PEmail, email ?? string.Empty },
                { tblKind.KindCode.PPersonAzureUpn, login},
                { tblKind.KindCode.PName, name },
            };
                Mimerex.API.AM.Scim.CreateUser(login, azureUserObjectId, userProperties, new Dictionary<int, string>());

                // Each registration uses up one allowance. For example, a counter of 3 becomes 2
                // and allows two more; at 1 it drops to 0 and later registrations are refused.
                DbProperty.AllowRegistration--;



                var userPropertiesList = new List<KeyValuePair<string, string>>(5);
                userPropertiesList.Add(new KeyValuePair<string, string>("Name", name));
                userPropertiesList.Add(new KeyValuePair<string, string>("Email", email));
                userPropertiesList.Add(new KeyValuePair<string, string>("Login", login));
                userPropertiesList.Add(new KeyValuePair<string, string>("ID", iPersonId.ToString()));
                userPropertiesList.Add(new KeyValuePair<string, string>("AllowRegistrationCounter", DbProperty.AllowRegistration.ToString()));
                // The audit record is queued on the scope's Notification instead of being written
                // directly, and it carries the counter value after the decrement.
                scope.Notification.Add(() => AuditLog.LogAuditRecord(AuditLog.MessageType.AzureAdUserRegistered, userPropertiesList, true));



                scope.CommitTransaction();
            }

            // Runs after the using block, that is after the transaction has been committed.
            AzureADHelper.ClearCache();
            return Redirect("~/");
        }

        private void RegisterTenant(string tenantId)
        {
            // A blank tenant id throws, and the exception surfaces from UserRegister inside the
            // transaction.
            if (string.IsNullOrWhiteSpace(tenantId))
                throw new ArgumentException($"'{nameof(tenantId)}' cannot be empty.", nameof(tenantId));

            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Insert(new AzureAdTenant() { AzureTenantId = tenantId }, scope.Transaction);
            }
        }

        private static ClaimsPrincipal ValidateToken(string token)
        {
            var handler = new JwtSecurityTokenHandler();

            // The signing keys come from GetSigningKeys, and the cache key does not include the
            // tenant.
            var signingKeys = CacheUtil.GetOrCreateCachedItem<ICollection<SecurityKey>>(
                "AADSigningKeys",
                GetSigningKeys,
                1440);    //Cached for 24 hours

            string tenantId = AzureADHelper.GetTenantId();

            // Issuers are listed only for a configured tenant, covering the host names and the v1
            // and v2.0 issuer forms that the tenant can appear under.
            IEnumerable<string> validIssuers = null;
            if (!string.IsNullOrEmpty(tenantId))
            {
                validIssuers = new List<string>
                {
                    "https://login.microsoftonline.com/" + tenantId + "/",
                    "https://login.microsoftonline.com/" + tenantId + "/v2.0",
                    "https://login.windows.net/" + tenantId + "/",
                    "https://login.microsoft.com/" + tenantId + "/",
                    "https://sts.windows.net/" + tenantId + "/",
                };
            }

            // The audience must equal this app's client id. Lifetime validation is left at the
            // library default.
            var validationParameters = new TokenValidationParameters
            {
                ValidAudiences = new[]
                {
                    AzureADHelper.GetClientId()
                },
                ValidIssuers = validIssuers,
                ValidateIssuer = !string.IsNullOrEmpty(tenantId), //In case of common endpoint, tenantId is not set and we cannot validate Issuer claim
                IssuerSigningKeys = signingKeys,
            };

            // JwtSecurityTokenHandler.ValidateToken throws on failure rather than returning null,
            // so callers get either a principal or an exception.
            var claim = handler.ValidateToken(token, validationParameters, out _);
            return claim;
        }

        private static ICollection<SecurityKey> GetSigningKeys()
        {
            string tenantId = AzureADHelper.GetTenantId();
            if (string.IsNullOrEmpty(tenantId)) {
                tenantId = "common";
            }
            ConfigurationManager<OpenIdConnectConfiguration> configManager = new ConfigurationManager<OpenIdConnectConfiguration>(
                "https://login.microsoftonline.com/" + tenantId + "/v2.0/.well-known/openid-configuration", new OpenIdConnectConfigurationRetriever());
            // The OpenID Connect metadata is fetched synchronously by blocking on the task; this
            // runs only when the cached keys are missing or have expired.
            OpenIdConnectConfiguration config = configManager.GetConfigurationAsync().Result;
            return config.SigningKeys;
        }

        private static tPerson GetPersonFromClaimsPrincipal(ClaimsPrincipal claims)
        {
            // The claim is required; a principal without it throws instead of returning null, so a
            // null result from this method means only that no person was found.
            string userObjectId = claims?.FindFirst(@"http://schemas.microsoft.com/identity/claims/objectidentifier")?.Value;
            if (string.IsNullOrEmpty(userObjectId))
                throw new ArgumentException("Missing Microsoft Entra object identifier.");

            using (var scope = ConnectionScope.Get())
            {
                // Both sides are lowered, so the object id matches regardless of case. Disabled
                // and removed accounts are excluded, and SingleOrDefault throws if more than one
                // active row matches.
                return scope.Connection.Query<tPerson>(@"SELECT * FROM tPerson WHERE LOWER(AzureAdObjectId) = @userObjectId AND bPersonAccountDisabled = 0 AND dPersonRemoved IS NULL",
                    new { userObjectId = userObjectId.ToLower() }, scope.Transaction).SingleOrDefault();
            }
        }



        public ActionResult Logout()
        {
            // Only forms-authenticated sessions are signed out here; any other authentication type
            // simply lands on Home/Index.
            if (PersonPrincipal.Current.LocalIdentity.AuthenticationType.Equals("forms", StringComparison.CurrentCultureIgnoreCase))
            {
                // The person's cached rights and section set are dropped before deauthentication,
                // so the next sign-in rebuilds them.
                ClearUserCache(PersonPrincipal.CurrentPersonId);
                PersonPrincipal.Current.Deauthenticate();               
				
                Session.Abandon();
				// The session cookie is overwritten with an empty value after Session.Abandon, so
				// the browser does not send the old session id again.
				Response.Cookies.Set(new HttpCookie("ASP.NET_SessionId", String.Empty));

                // RedirectUrlAfterLogout in app settings replaces the default redirect to the
                // Login page.
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["RedirectUrlAfterLogout"])) {
                    return Redirect(ConfigurationManager.AppSettings["RedirectUrlAfterLogout"]);
                } else {
                    return RedirectToAction("Login");
                }
            }
            else
            {
                return RedirectToAction("Index", "Home");
            }
        }

        private static void ClearUserCache(int personId)
        {
            // Two caches are keyed by person id: the rights cache and the section set, whose key
            // comes from HdSectionSet.CreateCacheId.
            tPerson.ClearUserRightsCache(personId);

            var key = HdSectionSet.CreateCacheId(personId);
            CacheUtil.RemoveItem(key);
        }

        [HttpPost]
        public JsonResult Suggest(SuggestQueryModel model)
        {
            // Type "suggestion" searches by text and returns at most the first 50 matches; type
            // "value" turns stored ids back into display names.
            if (model.Type == "suggestion")
            {
                var suggestions = tAccount.Suggest(model.Query);
                List<SuggestAccountModel> names = new List<SuggestAccountModel>();
                foreach (var suggestion in suggestions.Take(50))
                    names.Add(new SuggestAccountModel(suggestion.iAccountId, suggestion.sAccount));

                return Json(names);
            }
            else if (model.Type == "value")
            {
                var names = new List<SuggestAccountModel>();

                if (!String.IsNullOrEmpty(model.Query))
                {
                    // Query is split on the first character of Delimiter, and each part must parse
                    // as an integer or Int32.Parse throws. For example, "4,9" with delimiter ","
                    // looks up accounts 4 and 9, and ids that return null are skipped.
                    string[] ids = model.Query.Split(model.Delimiter[0]);
                    foreach (var id in ids)
                    {
                        var select = tAccount.SuggestSpecific(Int32.Parse(id));
                        if (select != null)
                            names.Add(new SuggestAccountModel(select.iAccountId, select.sAccount));
                    }
                }

                return Json(names);
            }
            else
                throw new CustomHttpException(System.Net.HttpStatusCode.BadRequest, $"Unrecognized ticket type {model.Type}");
        }

        [HttpPost]
        public JsonResult SuggestNames(SuggestQueryModel model)
        {
            if (model.Type == "suggestion")
            {
                var suggestions = tAccount.Suggest(model.Query);
                List<SuggestAccountModel> names = new List<SuggestAccountModel>();
                foreach (var suggestion in suggestions.Take(50))
                    names.Add(new SuggestAccountModel(suggestion.iAccountId, suggestion.sAccount));

                return Json(names);
            }
            else if (model.Type == "value")
            {
                var names = new List<SuggestAccountModel>();

                // The value itself is echoed back with id 0. For example, "Acme" returns one entry
                // with id 0 and name "Acme".
                if (!String.IsNullOrEmpty(model.Query))
                {
                    names.Add(new SuggestAccountModel(0, model.Query));
                }

                return Json(names);
            }
            else
                throw new CustomHttpException(System.Net.HttpStatusCode.BadRequest, $"Unrecognized ticket type {model.Type}");
        }

        [HttpPost]
        public JsonResult SuggestAmCompany(SuggestQueryModel model)
        {
            // A new CompanyService is created for each request.
            ICompanyService companyService = new CompanyService();

            if (model.Type == "suggestion")
            {
                var suggestions = companyService.SuggestCompany(model.Query);
                List<SuggestAccountModel> names = new List<SuggestAccountModel>();
                foreach (var suggestion in suggestions.Take(50))
                    names.Add(new SuggestAccountModel(suggestion.id, suggestion.Name));

                return Json(names);
            }
            else if (model.Type == "value")
            {
                var names = new List<SuggestAccountModel>();

                if (!String.IsNullOrEmpty(model.Query))
                {
                    int companyId;
                    // A non-numeric query or an unknown company id yields an empty list instead of
                    // an error.
                    if (int.TryParse(model.Query, out companyId))
                    {
                        var company = companyService.GetById(companyId);
                        if (company != null)
                        {
                            names.Add(new SuggestAccountModel(company.intCompanyId, company.txtName));
                        }
                    }
                }

                return Json(names);
            }
            else
                throw new CustomHttpException(System.Net.HttpStatusCode.BadRequest, $"Unrecognized ticket type {model.Type}");
        }

        // The state of a service's mailbox sign-in link (Section/Edit): the service and a random value kept in the
        // person's session, which LoginEwsDelegatedEndpoint demands back, so that only the person given the link stores
        // the service's tokens.
        public static string EwsDelegatedState(int sectionId)
        {
            var nonceBytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(nonceBytes);
            // The state has the form "<sectionId>.<token>", and the endpoint reads the section id
            // back from the part before the first dot.
            var state = sectionId + "." + HttpServerUtility.UrlTokenEncode(nonceBytes);
            // One session key per section, so issuing a new link overwrites the earlier state for
            // that section in this session.
            System.Web.HttpContext.Current.Session["EwsDelegatedState" + sectionId] = state;
            return state;
        }

        public async Task<ActionResult> LoginEwsDelegatedEndpoint()
        {
            var code = Request.Params["code"];
            var state = Request.Params["state"];
            // The section id is parsed before the comparison, so the session key for that section
            // can be found; a missing state or a non-numeric prefix throws.
            var sectionId = int.Parse(state.Split('.')[0]);
            // The whole state string must equal the value stored in this session for the section;
            // otherwise the request gets 403 Forbidden.
            if (state != Session["EwsDelegatedState" + sectionId] as string)
                throw new CustomHttpException(System.Net.HttpStatusCode.Forbidden, Localization.AccessDenied);

            var refreshToken = string.Empty;

            using (var scope = ConnectionScope.Get())
            {
                var section = await scope.Connection.GetAsync<tHdSection>((object)sectionId);

                // MSAL's AuthenticationResult does not expose the refresh token, so the custom
                // HTTP client factory passes it to this callback, which copies it into
                // refreshToken while the token request runs.
                IMsalHttpClientFactory httpClientFactory = new CustomHttpClientFactory(new RefreshTokenHandler((responseRefreshToken) =>
                {
                    refreshToken = responseRefreshToken;
                }));
                // The client id, secret and tenant come from the section's own settings, and the
                // redirect URI must match this action's address as registered for that client.
                var authResult = await ConfidentialClientApplicationBuilder.Create(section.EwsClientId)
                    .WithClientSecret(section.EwsClientSecret)
                    .WithRedirectUri(DbProperty.WebAppUrl + "/Account/LoginEwsDelegatedEndpoint")
                    .WithTenantId(section.EwsTenantId)
                    .WithHttpClientFactory(httpClientFactory)
                    .Build()
                    .AcquireTokenByAuthorizationCode(new string[] {
                        "https://outlook.office365.com/EWS.AccessAsUser.All",
                        "offline_access"
                    }, code)
                    .ExecuteAsync();

                // The section's existing token rows are deleted before the new row is inserted,
                // which leaves a single token row per section.
                await scope.Connection.ExecuteAsync("DELETE FROM HdSectionEwsTokens where HdSectionId=@sectionId", new { sectionId }, scope.Transaction);

                // The access token expiry is stored in UTC, and any earlier error message is reset
                // to null.
                var tokenStore = new HdSectionEwsTokens()
                {
                    AccessToken = authResult.AccessToken,
                    RefreshToken = refreshToken,
                    AccessTokenExpiration = authResult.ExpiresOn.UtcDateTime,
                    HdSectionId = sectionId,
                    LastErrorMessage = null,
                };

                await scope.Connection.InsertAsync(tokenStore, scope.Transaction);
            }

            // PopupEmpty receives the section id and this action's name, which identify the
            // finished mailbox sign-in to the view.
            return View("PopupEmpty", new PopupEmptyModel() { Id = sectionId, Page = nameof(LoginEwsDelegatedEndpoint) });
        }
	}
}
