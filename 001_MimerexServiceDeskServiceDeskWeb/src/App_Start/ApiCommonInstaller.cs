using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.App_Start
{
    /// <summary>
    /// The common API's repositories that controllers and services take in their constructors.
    /// </summary>
    public class ApiCommonInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<Mimerex.API.Common.Repository.IDocumentRepository>()
                .ImplementedBy<Mimerex.API.Common.Repository.DocumentRepository>()
                .LifestylePerWebRequest());
            container.Register(Component.For<Mimerex.API.Common.Repository.ILocalizationRepository>()
                .ImplementedBy<Mimerex.API.Common.Repository.LocalizationRepository>()
                .LifestylePerWebRequest());
        }
    }
}
