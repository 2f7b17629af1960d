/*
 * Sets up MVC once at application start, then hooks the request pipeline to report startup
 * failures, set the thread culture, rebuild the signed-in user from session state, track display
 * flags, and adjust status codes and cookies at the end of each request. Startup failures are kept
 * in static fields instead of being thrown, so the application still starts and each BeginRequest
 * can show them to browser clients. The identity path runs in pipeline order:
 * PostAcquireRequestState rebuilds the Person and replaces Context.User, PreRequestHandlerExecute
 * reads it to pick the culture, and PostRequestHandlerExecute writes it back to the session.
 * Per-request timing lives in instance fields, because ASP.NET gives each pooled HttpApplication
 * instance one request at a time.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Helpers;
using System.Web.Mvc;
using System.Web.Optimization;
using System.Web.Routing;
using System.Web.Security;
using Mimerex.API.Common;
using Mimerex.API.Utils;
using Mimerex.Global.Connection;
using Mimerex.Global.Performance;
using Mimerex.Global.Performance.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using DeviceDetectorNET;
using Microsoft.ApplicationInsights.Extensibility;
using Person = Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Person;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp
{
    public class MvcApplication : System.Web.HttpApplication
    {
        /// <summary>
        /// Set only by the outer catch in Application_Start and never cleared, so every later
        /// browser request reports it through ProcessStartUpErrors.
        /// </summary>
        private static Exception StartupError = null;
        /// <summary>
        /// Holds per-tenant failures from DatabaseConfig.Prepare, so only a tenant with a recorded
        /// exception gets an error page while other tenants keep working.
        /// </summary>
        private static InvalidTenantConfigurationException TenantConfigurationError = null;
        /// <summary>
        /// Shared by AntiForgeryConfig and SetSecureCookie, so the anti-forgery cookie that is
        /// configured is the same one that gets the Secure and SameSite flags.
        /// </summary>
        private static string CookieName = "__RequestVerificationToken";
        protected void Application_Start()
        {
            try
            {
                // Stops MVC from adding its X-AspNetMvc-Version response header.
                MvcHandler.DisableMvcResponseHeader = true;

                AreaRegistration.RegisterAllAreas();
                FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);
                RouteConfig.RegisterRoutes(RouteTable.Routes);
                BundleConfig.RegisterBundles(BundleTable.Bundles);
                // The inner try lets a tenant configuration error leave the rest of startup
                // running; any other exception from Prepare goes to the outer catch and skips
                // every later step.
                try
                {
                    DatabaseConfig.Prepare(checkDbVersion: true);
                }
                catch (InvalidTenantConfigurationException e)
                {
                    TenantConfigurationError = e;
                }

                ControllerBuilder.Current.SetControllerFactory(new ControllerFactory());
                ModelBinders.Binders.DefaultBinder = new TrimModelBinder();
                // Both default validation messages and model binder messages are then read from
                // the ErrorMessages resource class.
                ClientDataTypeModelValidatorProvider.ResourceClassKey = "ErrorMessages";
                DefaultModelBinder.ResourceClassKey = "ErrorMessages";

                APIConfig.ConfigureMimerexAPI();
                MimerexAppsConfig.InitApps();
                // Keeps the anti-forgery helpers from adding their own X-Frame-Options header.
                AntiForgeryConfig.SuppressXFrameOptionsHeader = true;
                AntiForgeryConfig.CookieName = CookieName;
            }
            catch (Exception e)
            {
                // Whatever was not yet registered when the exception occurred stays unregistered
                // for the life of the app domain.
                StartupError = e;
            }
        }
        private Person LocalIdentity
        {
            // Null whenever the current identity is not a Person, for example before
            // RecreateIdentity has replaced the principal.
            get { return this.Context.User.Identity as Person; }
        }
        // events order:  
        // Application_BeginRequest
        // Application_AuthenticateRequest
        // Application_PostAuthenticateRequest
        // Application_AuthorizeRequest
        // Application_PostAuthorizeRequest
        // Application_ResolveRequestCache
        // Application_PostResolveRequestCache
        // Application_MapRequestHandler
        // Application_PostMapRequestHandler
        // Application_AcquireRequestState
        // Application_PostAcquireRequestState
        // Application_PreRequestHandlerExecute
        // Application_PostRequestHandlerExecute
        // Application_PreSendRequestHeaders
        // Application_PreSendRequestContent
        // Application_ReleaseRequestState
        // Application_PostReleaseRequestState
        // Application_UpdateRequestCache
        // Application_PostUpdateRequestCache
        // Application_LogRequest
        // Application_PostLogRequest
        // Application_EndRequest

        private void Application_PostAuthorizeRequest(object sender, EventArgs e)
        {
            // For an application at the site root this is "/Content/"; under a virtual directory
            // "/sd" it is "/sd/Content/".
            string DefaultContentVirtPath = VirtualPathUtility.ToAbsolute("~/Content/");
            // Redirects a request for a file under ~/Content/ to the same relative file under the
            // CustomThemePath folder, but only when that file exists on disk.
            if (this.Context.Request != null && !string.IsNullOrEmpty(ConfigurationManager.AppSettings["CustomThemePath"]))
            {
                // Check for custom css file
                string CustomContentVirtPath = ConfigurationManager.AppSettings["CustomThemePath"];
                // Without the slash, "~/Theme" plus "img/logo.png" would join into
                // "~/Themeimg/logo.png".
                if (!CustomContentVirtPath.EndsWith("/"))
                {
                    CustomContentVirtPath += "/";
                }

                // Stylesheet requests, whether detected by extension or by an Accept of text/css,
                // return early and are never redirected.
                if (this.Context.Request.FilePath.EndsWith(".css") || (this.Context.Request.AcceptTypes != null && this.Context.Request.AcceptTypes.Any(s => s == "text/css")))
                {
                    return;
                }

                // Check for path to default content
                if (this.Context.Request.FilePath.StartsWith(DefaultContentVirtPath) && this.Context.Request.FilePath.Length > DefaultContentVirtPath.Length)
                {
                    // Check for custom path to content
                    string Path = this.Context.Request.FilePath.Substring(DefaultContentVirtPath.Length);
                    // Example: FilePath "/Content/img/logo.png" gives Path "img/logo.png", and
                    // with CustomThemePath "~/Theme" the target is "/Theme/img/logo.png".
                    string CustomPath = VirtualPathUtility.ToAbsolute(CustomContentVirtPath + Path);

                    // If custom path to content exists, redirect
                    if (File.Exists(this.Context.Server.MapPath(CustomPath)))
                    {
                        // Drops any buffered output so the response carries only the redirect.
                        this.Context.Response.Clear();

                        this.Context.Response.Redirect(CustomPath);
                        this.Context.Response.Flush();
                    }
                }
            }
        }
        /// <summary>
        /// Runs after PostAcquireRequestState, so LocalIdentity already holds the Person that
        /// RecreateIdentity built for this request.
        /// </summary>
        private void Application_PreRequestHandlerExecute(object sender, EventArgs e)
        {
            if (this.Context.User.Identity.IsAuthenticated && this.LocalIdentity != null)
            {
                SetThreadLanguageForAuthenticatedUser();
            }
            else {
                SetThreadLanguageForUnauthenticatedUser();
            }
        }

        private void SetThreadLanguageForUnauthenticatedUser()
        {
            // Without an Accept-Language header the thread culture is left unchanged.
            if (this.Context.Request.UserLanguages == null)
            {
                return;
            }
            // Languages are tried in header order, and the first one that yields a CultureInfo is
            // used for both formatting and resource lookup.
            foreach (string lang in this.Context.Request.UserLanguages)
            {
                var language = lang;
                // Strips the quality part, e.g. "de-CH;q=0.8" becomes "de-CH".
                if (lang.IndexOf(";") != -1)
                {
                    language = lang.Substring(0, lang.IndexOf(";"));
                }
                try
                {
                    CultureInfo ci = new CultureInfo(language);

                    Thread.CurrentThread.CurrentUICulture = ci;
                    Thread.CurrentThread.CurrentCulture = ci;
                }
                catch (ArgumentNullException)
                {
                    // A name the runtime does not know moves on to the next entry; when none
                    // parse, the culture stays as it was.
                    continue;
                }
                catch (CultureNotFoundException)
                {
                    continue;
                }
                // Reached only after a culture was set, so later, lower-preference languages are
                // ignored.
                break;
            }
        }

        private void SetThreadLanguageForAuthenticatedUser()
        {
            // Set language to default for Org name
            int locale;
            // Tree-only users get the database default locale instead of a personal one.
            if (PersonPrincipal.Current.IsOnlyTreeUser)
            {
                locale = Models.Database.tLocale.GetDefaultDbLocaleId();
            }
            else
            {
                locale = LocalIdentity.Details.LocaleId();
            }

            // The locale is a numeric culture identifier, so the int overload of CultureInfo is
            // used.
            var ci = new CultureInfo(locale);
            Thread.CurrentThread.CurrentUICulture = ci;
            Thread.CurrentThread.CurrentCulture = ci;
        }

        protected void Application_OnPostAcquireRequestState(object sender, EventArgs e)
        {
            // Requests served without session state skip the identity rebuild and the flag
            // handling entirely.
            if (this.Context.Session == null)
            {
                return;
            }

            // Runs first; when it ends the response with 401, none of the flag or device steps
            // below run.
            RecreateIdentity();

            // DisplayMode by URL
            if (this.Context.Request != null && this.Context.Request.Params["DisplayMode"] != null)
            {
                this.Context.Session["NoHeading"] = this.Context.Request.Params["DisplayMode"].GetFirstInSplit(',') == "NoHeading";
            }
            // DisplayMode by Cookie
            else if (this.Context.Request.Cookies["DisplayMode"] != null)
            {
                HttpCookie cookie = this.Context.Request.Cookies["DisplayMode"];
                this.Context.Session["NoHeading"] = cookie.Value == "NoHeading";
            }
            // Default value
            else
            {
                this.Context.Session["NoHeading"] = false;
            }

            // Set Cookie
            if ((bool)this.Context.Session["NoHeading"])
            {
                HttpCookie NoHeadingCookie = new HttpCookie("DisplayMode", "NoHeading");
                NoHeadingCookie.HttpOnly = true; // because of vulnerability
                this.Context.Response.Cookies.Add(NoHeadingCookie);
            }
            else
            {
                this.Context.Response.Cookies.Remove("DisplayMode");
            }

            // OutlookAddin by URL
            if (this.Context.Request != null && this.Context.Request.Params["OutlookAddin"] != null)
            {
                this.Context.Session["OutlookAddin"] = this.Context.Request.Params["OutlookAddin"].GetFirstInSplit(',') == "1";
            }
            // OutlookAddin by Cookie
            else if (this.Context.Request.Cookies["OutlookAddin"] != null)
            {
                HttpCookie cookie = this.Context.Request.Cookies["OutlookAddin"];
                this.Context.Session["OutlookAddin"] = cookie.Value == "1";
            }
            // Default value
            else
            {
                this.Context.Session["OutlookAddin"] = false;
            }

            // Set Cookie
            if (this.Context.Session["OutlookAddin"] != null && (bool)this.Context.Session["OutlookAddin"])
            {
                HttpCookie NoHeadingCookie = new HttpCookie("OutlookAddin", "1");
                NoHeadingCookie.HttpOnly = true; // because of vulnerability
                this.Context.Response.Cookies.Add(NoHeadingCookie);
            }
            else
            {
                this.Context.Response.Cookies.Remove("OutlookAddin");
            }


            // A static setting, applied again on every request before parsing; the IsMobile result
            // is stored in session under MobileDevice.
            DeviceDetector.SetVersionTruncation(-1);
            var deviceDetector = new DeviceDetector(this.Context.Request.UserAgent);
            deviceDetector.Parse();
            this.Context.Session["MobileDevice"] = deviceDetector.IsMobile();
        }

        protected void Application_OnReleaseRequestState(object sender, EventArgs e)
        {
        }

        protected void Application_OnPostRequestHandlerExecute(object sender, EventArgs e)
        {
            if (this.Context.User.Identity.IsAuthenticated && this.Context.Session != null
                && this.Context.Session[Person.IdentitySessionKey] != null
                && ((Person)this.Context.Session[Person.IdentitySessionKey]).Name
                    == this.Context.User.Identity.Name.Substring(this.Context.User.Identity.Name.IndexOf(@"\") + 1))
            {
                ((Person)this.Context.Session[Person.IdentitySessionKey]).SetSession();
            }
        }

        /// <summary>
        /// Gives the request a PersonPrincipal built from the session's Person, or from a newly
        /// authenticated one, and answers 401 when the user may not continue.
        /// </summary>
        private void RecreateIdentity()
        {
            // Shibboleth identities are left as the pipeline set them.
            if (this.Context.User.Identity.IsAuthenticated
                && this.Context.User.Identity.AuthenticationType != Person.AuthenticationTypes.Shibboleth)
            {
                // CookieDomain starts with a dot, which Substring(1) drops, so a request to the
                // parent host itself, not a tenant subdomain, counts as an invalid tenant.
                if (Multitenant.IsEnabled && !string.IsNullOrEmpty(System.Web.Security.FormsAuthentication.CookieDomain)
                    && this.Request.Url.DnsSafeHost == FormsAuthentication.CookieDomain.Substring(1))
                {
                    // Invalid tenant. Clear auth info, return error, client will redirect to login page.
                    PersonPrincipal.ClearAuthentication();
                    Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                    Response.End();
                    return;
                }

                Person localIdentity = this.Context.Session[Person.IdentitySessionKey] as Person;
                // The cached Person is reused only while CheckContext accepts the current context;
                // otherwise a fresh one is typed from the current identity and authenticated.
                if (localIdentity == null || !localIdentity.CheckContext(this.Context))
                {
                    localIdentity = new Person(this.Context);
                    localIdentity.SetType(this.Context.User.Identity);

                    localIdentity.Authenticate(true);
                    // A fresh identity is rejected when its session is not active or its password
                    // has expired.
                    if (!localIdentity.CheckActiveSession() || PersonPrincipal.PasswordExpired(localIdentity.Details.iPersonId))
                    {
                        // force user to be unauthenticated
                        PersonPrincipal.ClearAuthentication();
                        Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                        Response.End();
                        return;
                    }
                }

                // Runs for both reused and new identities, so the session always holds the Person
                // behind the principal set next.
                localIdentity.SetSession();
                this.Context.User = new PersonPrincipal(localIdentity);
                if (!this.Context.User.Identity.IsAuthenticated)
                {
                    // valid user not from AD, but within our local DB, disable by admin
                    Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                    Response.End();
                }
            }
        }

        /// <summary>
        /// The stopwatch starts first, so the measured time includes the startup-error check and
        /// the telemetry setup.
        /// </summary>
        protected void Application_BeginRequest()
        {
            PerformanceStart();
            ProcessStartUpErrors();
            SetUpApplicationInsights();
        }

        /// <summary>
        /// Runs on every request against the process-wide TelemetryConfiguration.Active. Any
        /// failure reading the key is swallowed and treated like a missing key, which disables
        /// telemetry.
        /// </summary>
        static void SetUpApplicationInsights()
        {
            string applicationInsightsKey = null;
            try
            {
                applicationInsightsKey = DbProperty.ApplicationInsightsInstrumentationKey;
            }
            catch (Exception) { }

            if (string.IsNullOrWhiteSpace(applicationInsightsKey))
            {
                TelemetryConfiguration.Active.DisableTelemetry = true;
            }
            else
            {
                TelemetryConfiguration.Active.ConnectionString = "InstrumentationKey=" + applicationInsightsKey;
            }
        }

        /// <summary>
        /// An instance field, so each pooled application instance keeps its own timer, and cleanup
        /// can run once an hour per instance.
        /// </summary>
        public DateTime LastTmpCleanUp = DateTime.UtcNow;

        /// <summary>
        /// Reused for every request this instance handles; PerformanceStart resets it.
        /// </summary>
        private readonly Stopwatch StopWatch = new Stopwatch();
        private DateTime RequestStarted;

        private void ProcessStartUpErrors()
        {
            if (StartupError != null || TenantConfigurationError != null)
            {
                // Only requests that accept HTML or XAML get the error page; other requests
                // continue through the normal pipeline.
                if (this.Request.AcceptTypes.Contains("text/html") || this.Request.AcceptTypes.Contains("application/xaml+xml"))
                {
                    // A general startup error takes precedence over tenant errors.
                    if (StartupError != null)
                    {
                        ErrorHelper.HandleAppException(this.Context, StartupError);
                        return;
                    }
                    if (TenantConfigurationError != null)
                    {
                        try
                        {
                            Exception exception;
                            // Tenants are identified by request host; a tenant with no recorded
                            // exception is served normally.
                            if (TenantConfigurationError.TenantExceptions.TryGetValue(Multitenant.GetCurrentTenant(HttpContext.Current.Request.Url.DnsSafeHost).Id, out exception))
                            {
                                ErrorHelper.HandleAppException(this.Context, exception);
                            }
                        }
                        catch
                        {
                            // Intentionally catching every exception
                            // We normally want to throw InvalidTenantConfigurationException from try block, but every other exception must be ignored.
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns some redirects into 401 responses, runs periodic temp-file cleanup, flags session
        /// and login cookies for HTTPS, and finishes performance measurement.
        /// </summary>
        protected void Application_EndRequest()
        {
            HttpContextWrapper context = new HttpContextWrapper(this.Context);
            // AJAX callers get 401 instead of a login redirect they cannot follow. (Mono's FormsAuthentication.IsEnabled
            // is always false: the configured mode says whether Forms authentication is on.)
            if (((System.Web.Configuration.AuthenticationSection)ConfigurationManager.GetSection("system.web/authentication")).Mode == System.Web.Configuration.AuthenticationMode.Forms
                    && context.User != null && !context.User.Identity.IsAuthenticated
                    && context.Response.StatusCode == 302 /* Redirect */
                    && context.Request.IsAjaxRequest())
            {
                //invalidate the response to prevent the 302 redirect to login
                context.Response.Clear();
                context.Response.StatusCode = 401; //unauthorized
                context.Response.TrySkipIisCustomErrors = true;
                context.Response.RedirectLocation = null;
            }

            // Applies only when the current path is exactly "~/Account/LoginIntegrated".
            if (context.Response.StatusCode == 302 /* Redirect */ && context.Response.RedirectLocation.Contains("Account/MixedModeLogin")
                && context.Request.AppRelativeCurrentExecutionFilePath == "~/Account/LoginIntegrated")
            {
                // Avoid endless loop: if LoginIntegrated was not integrated, return to Login page.
                context.Response.Clear();
                context.Response.StatusCode = 401; // Login page
            }

            // TimeSpan(3, 0, 0, 0) means days, hours, minutes and seconds, so temp files older
            // than three days are deleted.
            if ((DateTime.UtcNow - this.LastTmpCleanUp).TotalMinutes > 60.0)
            {
                // Once in time delete old files. Files can remain after process crash.
                WebTempStore.DeleteFiles(new TimeSpan(3, 0, 0, 0));
                // Set only after DeleteFiles returns, so if it throws, the old time remains and a
                // later request tries again.
                this.LastTmpCleanUp = DateTime.UtcNow;
            }

            // https://docs.microsoft.com/en-us/aspnet/core/security/cookie-sharing?view=aspnetcore-6.0#upgrade-systemwebcompatibility-from-version-16x-to-20-and-later
            // The framework now unconditionally sets the SameSite attribute to Lax
            // to any cookies serialized through the compatibility layer with no configuration.
            // This could result in breaking changes in third-party cookies
            // if they were previously depending on the default framework behavior which was unspecified.
            SetSecureCookie(context, "ASP.NET_SessionId");
            SetSecureCookie(context, CookieName);
            SetSecureCookie(context, "ServiceDeskWebApp.User");

            PerformanceStop();
        }

        private static void SetSecureCookie(HttpContextWrapper context, string name)
        {
            // Cookies are flagged only over HTTPS, because browsers accept SameSite=None only
            // together with Secure. The AllKeys check matters because the response Cookies indexer
            // adds a new empty cookie when the name is missing.
            if (context.Request.IsSecureConnection && context.Response.Cookies.AllKeys.Any(n => n == name))
            {
                var cookie = context.Response.Cookies[name];
                cookie.Secure = true;
                SetSameSiteNone(cookie);
            }
        }

        /// <summary>
        /// A method of its own, so that SetSecureCookie also runs where System.Web has no
        /// SameSiteMode (Mono 6.8, whose JIT refuses a method naming it): there the type is needed
        /// only over HTTPS.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void SetSameSiteNone(HttpCookie cookie)
        {
            cookie.SameSite = SameSiteMode.None;
        }

        protected void Application_Error(object sender, EventArgs e)
        {
            // The sender is the application instance handling the failed request; its last server
            // error goes to ErrorHelper.
            HttpContext context = ((MvcApplication)sender).Context;
            Exception exception = base.Server.GetLastError();

            ErrorHelper.HandleAppException(context, exception);
        }

        private void PerformanceStart()
        {
            // With measurement disabled, neither the timer nor RequestStarted is touched, and
            // PerformanceStop returns just as early.
            if (!Performance.Instance.Data.IsMeasurementEnabled())
            {
                return;
            }
            this.RequestStarted = DateTime.UtcNow;
            this.StopWatch.Reset();
            this.StopWatch.Start();
        }

        private void PerformanceStop()
        {
            if (!Performance.Instance.Data.IsMeasurementEnabled())
            {
                return;
            }
            this.StopWatch.Stop();
            // A missing, non-numeric or unknown operation id ends measurement here and leaves any
            // performance headers in the response.
            var operationIdString = this.Response.Headers.Get(PerformanceHelper.OperationIdHeaderName);
            if (operationIdString == null)
            {
                return;
            }
            int operationId;
            if (!int.TryParse(operationIdString, out operationId))
            {
                return;
            }
            var operation = Performance.Instance.AppOperations.GetOperationByType(operationId);
            if (operation == null)
            {
                return;
            }
            if (operation.MeasureOnServer)
            {
                if (operation.MeasureOnClient)
                {
                    // The client-measured case sends the server duration in seconds, e.g. 1534 ms
                    // gives 1534 / 1000f = 1.534. The start time is formatted with the culture set
                    // earlier for this request.
                    this.Response.Headers.Set(PerformanceHelper.ServerDurationHeaderName, ((float)(this.StopWatch.ElapsedMilliseconds / 1000f)).ToString());
                    this.Response.Headers.Set(PerformanceHelper.OperationStartedHeaderName, this.RequestStarted.ToString());
                }
                else
                {
                    // The server-only case reads the operation data header as a JSON array, stores
                    // a record with duration, person id and lower-cased host, and then strips the
                    // performance headers so they never reach the client.
                    var o = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var body = o.Deserialize<AppOperationData[]>(this.Response.Headers.Get(PerformanceHelper.OperationDataHeaderName));

                    Performance.Instance.Data.Add(
                        new AppOperationRecord(
                            operation,
                            this.RequestStarted,
                            this.StopWatch.ElapsedMilliseconds / 1000f,
                            0,
                            PersonPrincipal.Current.LocalIdentity.Details.iPersonId,
                            body,
                            HttpContext.Current.Request.Url.DnsSafeHost.ToLower()
                            )
                        );

                    PerformanceHelper.RemovePerformanceHeaders(this.Response);
                }
            }
            else
            {
                // Operations not measured on the server only have their performance headers
                // removed.
                PerformanceHelper.RemovePerformanceHeaders(this.Response);
            }
        }
    }
}
