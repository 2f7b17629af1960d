using System.Linq;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Metadata;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Xunit;

namespace Mimerex.Tests.Web
{
    public class LocalizationTests
    {
        [Fact]
        public void RequiredMessageOfAModelComesFromLocalization()
        {
            DatabaseConfig.Prepare(checkDbVersion: false);
            TestDb.UseContext();

            var metadata = ModelMetadataProviders.Current.GetMetadataForProperty(() => null, typeof(LoginModel), nameof(LoginModel.Username));
            var validator = ModelValidatorProviders.Providers.GetValidators(metadata, new ControllerContext())
                .OfType<ExternalResourceDataAnnotationsValidator>().Single();

            Assert.Equal(Localization.FillInThisField, validator.Validate(new object()).Single().Message);
            Assert.Equal(Localization.LoginName, metadata.GetDisplayName());
        }
    }
}
