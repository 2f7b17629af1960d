using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Mvc;
using Castle.Windsor;
using Mimerex.API.Setting;
using Xunit;

namespace Mimerex.Tests.Web
{
    /// <summary>
    /// The program's container, installed as Infrastructure/APIConfig.cs does (the web app's installers, then
    /// LibraryLifecycle.Init; see WebRequest), gives every controller of the build with the services and
    /// repositories its constructor takes, within a web request (they are per-web-request components).
    /// </summary>
    public class WebAppInstallerTests
    {
        [Fact]
        public void EveryControllerResolvesWithAllItsServices()
        {
            var web = Assembly.Load("Mimerex.ServiceDesk.ServiceDeskWebApp");
            Type[] types;
            try { types = web.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var controllers = types.Where(t => typeof(IController).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract
                && t.Namespace != null && t.Namespace.StartsWith("Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers")).ToList();
            Assert.NotEmpty(controllers);

            using (new WebRequest())
            {
                var container = LibraryLifecycle.CurrentContainer;
                var missing = new List<string>();
                foreach (var controller in controllers)
                {
                    CheckDependencies(container, controller, new HashSet<Type>(), missing);
                    Assert.IsType(controller, container.Resolve(controller));
                }
                Assert.True(missing.Count == 0, string.Join("\n", missing));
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
