using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Security;
using System.Web.SessionState;
using Castle.MicroKernel.Lifestyle;
using Mimerex.API.Setting;
using Mimerex.ServiceDesk.ServiceDeskWebApp;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;

namespace Mimerex.Tests.Web
{
    /// <summary>
    /// An in-process web request of a signed-in person against the test database: the program's
    /// container (installed once, as Global.asax's Application_Start does through APIConfig), its
    /// routes, HttpContext.Current with a session, and the PersonPrincipal that Global.asax's
    /// RecreateIdentity builds for a signed-in login. Controllers come from the container with
    /// their ControllerContext and Url set; Dispose ends the request.
    /// </summary>
    public sealed class WebRequest : IDisposable
    {
        private static readonly MethodInfo ChangeConfigurationSystem =
            typeof(ConfigurationManager).GetMethod("ChangeConfigurationSystem", BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly object StartLock = new object();
        private static bool started;

        private readonly object previousConfiguration;
        private readonly StringWriter output = new StringWriter();

        public HttpContext Context { get; }

        /// <summary>The signed-in person (the administrator of data.sql unless another login is given).</summary>
        public Person Person { get; }

        public WebRequest(string login = "admin", string queryString = "")
        {
            Start();
            Context = new HttpContext(new HttpRequest("", "http://localhost/", queryString), new HttpResponse(output));
            SessionStateUtility.AddHttpSessionStateToContext(Context, new HttpSessionStateContainer(Guid.NewGuid().ToString("N"),
                new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpContext.Current = Context;
            // With a request at hand Mono reads the configuration through System.Web's system, which
            // fails outside a web host: the program's reads go to the test's own configuration.
            previousConfiguration = ChangeConfigurationSystem.Invoke(null, new[] {
                Activator.CreateInstance(typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem"), true) });
            // The site's connection string (Web.config's), which the program reads where it opens a connection of its own
            // (View.SaveUnreadTicketCountToCache): the test database.
            var connectionStrings = ConfigurationManager.ConnectionStrings;
            if (connectionStrings[Mimerex.Global.Connection.ConnectionStringHelper.ConnectionStringName] == null)
            {
                typeof(ConfigurationElement).GetField("readOnly", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(connectionStrings, false);
                connectionStrings.Add(new ConnectionStringSettings(Mimerex.Global.Connection.ConnectionStringHelper.ConnectionStringName, TestDb.ConnectionString));
            }

            // Global.asax RecreateIdentity for a request with a forms sign-in of the login.
            Context.User = new System.Security.Principal.GenericPrincipal(new FormsIdentity(new FormsAuthenticationTicket(login, false, 60)), null);
            Person = new Person(Context);
            Person.SetType(Context.User.Identity);
            if (!Person.Authenticate(true))
                throw new InvalidOperationException("No person signs in as " + login);
            Person.SetSession();
            Context.User = new PersonPrincipal(Person);
        }

        /// <summary>
        /// Once per process: the site's model metadata and the test database, then (before any HttpContext, with which Mono's
        /// configuration system fails outside a web host) the SQL client's configuration by a first
        /// connection and the forms authentication's by a first read, the routes and the container.
        /// </summary>
        private static void Start()
        {
            lock (StartLock)
            {
                if (started) return;
                // The site's model metadata and validation messages, then the test database.
                DatabaseConfig.Prepare(checkDbVersion: false);
                TestDb.UseContext();
                using (var connection = new Microsoft.Data.SqlClient.SqlConnection(TestDb.ConnectionString))
                    connection.Open();
                // The application's virtual path, which a web host sets (forms authentication maps its URLs on it).
                AppDomain.CurrentDomain.SetData(".appVPath", "/");
                FormsAuthentication.Initialize();
                RouteConfig.RegisterRoutes(RouteTable.Routes);
                APIConfig.ConfigureMimerexAPI();
                // As Application_Start sets the anti-forgery token's cookie and headers.
                System.Web.Helpers.AntiForgeryConfig.SuppressXFrameOptionsHeader = true;
                System.Web.Helpers.AntiForgeryConfig.CookieName = "__RequestVerificationToken";
                ViewEngines.Engines.Clear();
                ViewEngines.Engines.Add(new SiteViews());
                started = true;
            }
        }

        /// <summary>The controller as the program's ControllerFactory gives it, ready for an action call.</summary>
        public T Controller<T>(string action = "Index") where T : System.Web.Mvc.Controller
        {
            var controller = (T)LibraryLifecycle.CurrentContainer.Resolve(typeof(T));
            var routeData = new RouteData();
            routeData.Values["controller"] = typeof(T).Name.Substring(0, typeof(T).Name.Length - "Controller".Length);
            routeData.Values["action"] = action;
            var requestContext = new RequestContext(new LocalContext(Context), routeData);
            // As the routing module does (Mono's setter is internal).
            typeof(HttpRequest).GetProperty("RequestContext").GetSetMethod(true).Invoke(Context.Request, new object[] { requestContext });
            controller.ControllerContext = new ControllerContext(requestContext, controller);
            controller.Url = new UrlHelper(requestContext, RouteTable.Routes);
            return controller;
        }

        /// <summary>
        /// The HTML of an action's result as the site sends it: the controller's filter after the action
        /// (Infrastructure/Controller.OnActionExecuted, which fills the ViewBag the layout reads), then the
        /// result executed with the site's views.
        /// </summary>
        public string Html(System.Web.Mvc.Controller controller, ActionResult result)
        {
            typeof(System.Web.Mvc.Controller).GetMethod("OnActionExecuted", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(controller, new object[] { new ActionExecutedContext() });
            output.GetStringBuilder().Clear();
            result.ExecuteResult(controller.ControllerContext);
            return output.ToString();
        }

        /// <summary>What the request wrote to its response.</summary>
        public string Written => output.ToString();

        /// <summary>The errors an action put into its ModelState, for a failed assertion's message.</summary>
        public static string Errors(System.Web.Mvc.Controller controller)
        {
            return string.Join("; ", controller.ModelState.SelectMany(e => e.Value.Errors.Select(x => e.Key + ": " + (string.IsNullOrEmpty(x.ErrorMessage) ? x.Exception?.ToString() : x.ErrorMessage))));
        }

        /// <summary>The request as MVC sees it, from this machine at the site's root (Mono reads IsLocal and ApplicationPath from a host's worker request, which this request lacks).</summary>
        internal sealed class LocalContext : HttpContextWrapper
        {
            private readonly HttpRequestBase request;

            public LocalContext(HttpContext context) : base(context)
            {
                request = new LocalRequest(context.Request);
            }

            public override HttpRequestBase Request => request;

            private sealed class LocalRequest : HttpRequestWrapper
            {
                public LocalRequest(HttpRequest request) : base(request)
                {
                }

                public override bool IsLocal => true;

                public override string ApplicationPath => "/";

                /// <summary>A test posts by setting the request's RequestType (Mono's HttpMethod reads the missing worker request).</summary>
                public override string HttpMethod => RequestType;
            }
        }

        public void Dispose()
        {
            PerWebRequestLifestyleModule.End(Context);
            ChangeConfigurationSystem.Invoke(null, new[] { previousConfiguration });
            HttpContext.Current = null;
        }
    }
}
