/*
 * Two POST-only actions copy a posted collapsed flag into the current user's admin or Sd
 * navigation setting and return no view.
 */
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
	public partial class PersonController : Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Controller
	{
		/// <summary>
		/// Model binding fills collapsed from the request.
		/// </summary>
		[HttpPost]
		public void SetAdminNavigationCache(bool collapsed)
		{
			CurrentUserSettings.AdminNavigationCollapsed.Value = collapsed;
		}

		[HttpPost]
		public void SetSdNavigationCache(bool collapsed)
		{
			// Same as the admin action, but it writes the Sd navigation flag.
			CurrentUserSettings.SdNavigationCollapsed.Value = collapsed;
		}
	}
}
