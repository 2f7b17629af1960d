/*
 * Registers the web app's controllers, services and repositories with Windsor, scoped per web
 * request, plus two concrete AM and SD API repositories.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.App_Start
{
    public class WebAppInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Controllers register under their own type, and the true flag also includes
            // sub-namespaces such as Controllers.StandardHwRequestForm.
            container.Register(Classes.FromThisAssembly()
                .IncludeNonPublicTypes()
                .InNamespace("Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers", true)
                .WithServiceSelf()
                .LifestylePerWebRequest());

            // Services and repositories register under every interface they implement, so
            // constructor parameters typed by those interfaces share one instance within a
            // request.
            container.Register(Classes.FromThisAssembly()
                .IncludeNonPublicTypes()
                .InNamespace("Mimerex.ServiceDesk.ServiceDeskWebApp.Service", true)
                .WithServiceAllInterfaces()
                .LifestylePerWebRequest());

            container.Register(Classes.FromThisAssembly()
                .IncludeNonPublicTypes()
                .InNamespace("Mimerex.ServiceDesk.ServiceDeskWebApp.Repository", true)
                .WithServiceAllInterfaces()
                .LifestylePerWebRequest());

            // The AM and SD APIs' repositories that controllers and services take in their constructors.
            container.Register(Component.For<Mimerex.API.AM.Repository.IObjectPropertyRepository>()
                .ImplementedBy<Mimerex.API.AM.Repository.ObjectPropertyRepository>()
                .LifestylePerWebRequest());
            // Explicit registration is needed because these types come from another assembly,
            // outside the FromThisAssembly scans above.
            container.Register(Component.For<Mimerex.API.SD.Repository.ISearchLogRepository>()
                .ImplementedBy<Mimerex.API.SD.Repository.SearchLogRepository>()
                .LifestylePerWebRequest());
        }
    }
}
