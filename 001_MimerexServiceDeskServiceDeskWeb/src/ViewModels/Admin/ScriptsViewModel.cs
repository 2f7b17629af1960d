/*
 * Loads an application record by id and builds a scripts grid for that same id for the admin
 * scripts view.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin
{
	public class ScriptsViewModel
	{
		public ScriptsGrid Grid { get; set; }
		public App Application { get; set; }

		public ScriptsViewModel(int appId)
		{
			// The service is created here rather than passed in, so building this model always
			// runs an AppService lookup.
			IAppService service = new AppService();

			Application = service.GetById(appId);
			Grid = new ScriptsGrid(appId);
		}
	}
}
