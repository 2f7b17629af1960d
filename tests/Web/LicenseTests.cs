using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.License;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Xunit;

namespace Mimerex.Tests.Web
{
    /// <summary>The activation key's page (License/EnterKey), where the licence check sends the administrator.</summary>
    public class LicenseTests
    {
        [Fact]
        public void EnteredKeyIsRefusedAndAnEmptyOneIsRequired()
        {
            using (var web = new WebRequest())
            {
                var license = web.Controller<LicenseController>("EnterKey");
                Assert.Contains("name=\"ActivationKey\"", web.Html(license, license.EnterKey()));

                var refused = license.EnterKey(new LicenseEnterKeyModel { ActivationKey = " SOME-KEY-1234 " });
                Assert.Contains(Localization.InvalidValue, web.Html(license, refused));
                Assert.False(ActivationHelper.IsSdActivated || ActivationHelper.IsAmActivated);

                // An empty key, validated as the form's binder validates it.
                var empty = new LicenseEnterKeyModel();
                license.ModelState.Clear();
                foreach (var error in ModelValidator.GetModelValidator(ModelMetadataProviders.Current.GetMetadataForType(() => empty, typeof(LicenseEnterKeyModel)), license.ControllerContext).Validate(null))
                    license.ModelState.AddModelError(error.MemberName, error.Message);
                Assert.Contains(Localization.FillInThisField, web.Html(license, license.EnterKey(empty)));
            }
        }
    }
}
