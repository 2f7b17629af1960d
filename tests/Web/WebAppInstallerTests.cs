using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Mvc;
using Castle.MicroKernel.Lifestyle;
using Castle.Windsor;
using Castle.Windsor.Installer;
using Mimerex.API.Setting;
using Xunit;

namespace Mimerex.Tests.Web
{
    /// <summary>
    /// The program's container, installed as Infrastructure/APIConfig.cs does (the web app's installers, then
    /// LibraryLifecycle.Init), gives every controller of the build with the services and repositories its
    /// constructor takes, within a web request (they are per-web-request components).
    /// </summary>
    public class WebAppInstallerTests
    {
        [Fact]
        public void EveryControllerResolvesWithAllItsServices()
        {
            TestDb.UseContext();
            var web = Assembly.Load("Mimerex.ServiceDesk.ServiceDeskWebApp");
            Type[] types;
            try { types = web.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var controllers = types.Where(t => typeof(IController).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract
                && t.Namespace != null && t.Namespace.StartsWith("Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers")).ToList();
            Assert.NotEmpty(controllers);

            // Some controllers read the database in their constructors. The SQL client reads its
            // configuration once, on its first connection: that must happen before the fake
            // HttpContext below, with which Mono's configuration system fails outside a web host.
            using (var connection = new Microsoft.Data.SqlClient.SqlConnection(TestDb.ConnectionString))
                connection.Open();

            var previous = LibraryLifecycle.CurrentContainer;
            LibraryLifecycle.CurrentContainer = new WindsorContainer();
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
            // With a request at hand Mono reads the configuration through System.Web's system, which
            // fails outside a web host: the constructors' reads go to the test's own configuration.
            var changeConfigurationSystem = typeof(ConfigurationManager).GetMethod("ChangeConfigurationSystem", BindingFlags.Static | BindingFlags.NonPublic);
            var previousConfiguration = changeConfigurationSystem.Invoke(null, new[] {
                Activator.CreateInstance(typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem"), true) });
            try
            {
                LibraryLifecycle.CurrentContainer.Install(FromAssembly.Instance(web));
                LibraryLifecycle.Init();
                var container = LibraryLifecycle.CurrentContainer;

                var missing = new List<string>();
                foreach (var controller in controllers)
                {
                    CheckDependencies(container, controller, new HashSet<Type>(), missing);
                    Assert.IsType(controller, container.Resolve(controller));
                }
                Assert.True(missing.Count == 0, string.Join("\n", missing));
            }
            finally
            {
                changeConfigurationSystem.Invoke(null, new[] { previousConfiguration });
                PerWebRequestLifestyleModule.End(HttpContext.Current);
                HttpContext.Current = null;
                LibraryLifecycle.DisposeLibrary();
                LibraryLifecycle.CurrentContainer = previous;
            }
        }

        /// <summary>
        /// Windsor falls back to a smaller constructor when a dependency is missing: each parameter of the
        /// largest constructor must be a registered component, and so on down its implementation.
        /// </summary>
        private static void CheckDependencies(IWindsorContainer container, Type implementation, HashSet<Type> seen, List<string> missing)
        {
            if (!seen.Add(implementation)) return;
            var constructor = implementation.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
            if (constructor == null) return;
            foreach (var parameter in constructor.GetParameters().Where(p => !p.ParameterType.IsValueType && p.ParameterType != typeof(string)))
            {
                var handler = container.Kernel.GetHandler(parameter.ParameterType);
                if (handler == null)
                    missing.Add(implementation.FullName + " needs " + parameter.ParameterType.FullName);
                else
                    CheckDependencies(container, handler.ComponentModel.Implementation, seen, missing);
            }
        }
    }
}
