/*
 * Two POST actions save whether the admin or service desk navigation is collapsed into the current
 * user's settings, and send back no content.
 */
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    public partial class PersonController : Infrastructure.Controller
    {
        [HttpPost]
        public void SetAdminNavigationCache(bool collapsed)
        {
            // If no collapsed value is posted, MVC cannot bind this non-nullable bool and throws
            // before this line runs.
            CurrentUserSettings.AdminNavigationCollapsed.Value = collapsed;
        }

        [HttpPost]
        public void SetSdNavigationCache(bool collapsed)
        {
            CurrentUserSettings.SdNavigationCollapsed.Value = collapsed;
        }
    }
}
