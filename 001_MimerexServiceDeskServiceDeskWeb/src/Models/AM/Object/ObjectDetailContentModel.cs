/*
 * Loads the body of an object detail page. LoadDetail builds the header model only to learn the
 * resolved active tab, and then LoadTabDetail turns that tab name into the matching tab model.
 * Built-in names map to fixed tab classes, and any other name is passed to CustomTabs as a custom
 * view.
 */
using static Mimerex.API.SD.Act;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Tickets;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using System;
using System.Web.Mvc;
using Mimerex.API.Common.Model.CustomApps;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object
{
	public class ObjectDetailContentModel : DetailBaseContentModel
	{
		public void LoadDetail(int id, string tab, string type)
		{
			base.Id = id;
			ObjectHeaderDetailModel objectHeaderDetailModel = new ObjectHeaderDetailModel();
			objectHeaderDetailModel.LoadHeader(base.Id, tab, type);
			// ActiveTab comes from the header's checked tab list, so an unknown requested tab
			// arrives here as "property".
			base.ActiveTab = objectHeaderDetailModel.ActiveTab;
			base.TabDetail = LoadTabDetail();
		}

		public override DetailBaseTabDetailModel LoadTabDetail()
		{
			string activeTab = this.ActiveTab;
			switch (activeTab)
			{
				case "property":
					return new ObjectDetailPropertiesTabModel(base.Id);
				case "childObjects":
					return new ObjectDetailChildObjectsTabModel(base.Id);
				case "relatedTickets":
					return new ObjectDetailRelatedTicketsTabModel(base.Id);
				case "attachments":
					return new ObjectDetailAttachmentsTabModel(base.Id);
				case "diary":
					return new ObjectDetailDiaryTabModel(base.Id);
				case "software":
					if (ObjectDetailSoftwareTabModel.Permissions)
					{
						// The software tab is built for the computer id returned for this object,
						// not for the object id itself.
						return new ObjectDetailSoftwareTabModel(new ObjectService().GetComputerId(base.Id));
					}
					// Without the software permission the switch exits here, and the fallback
					// below builds a software tab model for id 0.
					break;
				default:
					return CustomTabs.GetCustomActiveTab(this.ActiveTab, Mimerex.API.Common.Model.CustomApps.Entity.Object, base.Id);
			}
			return new ObjectDetailSoftwareTabModel(0);
		}
	}
}
