/*
 * Registers the database context with Windsor, asking the shared provider for the current context
 * each time one is resolved.
 */
using System.Web;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Mimerex.Context.DB;
using Mimerex.Context;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.App_Start
{
    public class ContextInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // The true flag marks the context as externally managed, so Windsor never disposes it.
            container.Register(Component.For<IDbContext>().UsingFactoryMethod(() => MimerexContext.DbContextProvider.GetCurrentContext(), true).LifestyleTransient());
        }
    }
}
