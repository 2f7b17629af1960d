/*
 * Top-level model for an object's detail page. It records the id, the requested tab and the detail
 * type, plus the placeholder icon and text shown when no object is chosen.
 */
using static Mimerex.API.SD.Act;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using System.Web;
using System.Web.Mvc;
using Mimerex.API.Common.Model.CustomApps;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object
{
	public class ObjectDetailModel : DetailBaseModel
	{
		private IObjectService objectService = new ObjectService();

		public ObjectDetailModel(int? id, string tab)
		{
			base.Id = id.ToString();
			base.EmptyDetailIconName = "Devices4";
			base.EmptyDetailText = Localization.ChooseObjectYouWantToWorkWith;
			base.Type = DetailType.Object;
			base.Tab = tab;
			if (id.HasValue)
			{
				Node node = this.objectService.GetById(id.Value);
				// The title joins the localized class and the object name. For example, class
				// "Printer" and name "PR-01" give "Printer: PR-01".
				base.Name = node.LocalizedClassName + ": " + node.txtName;
			}
			else
			{
				// With no id, no node is looked up and the title stays empty.
				base.Name = "";
			}
		}
	}
}
