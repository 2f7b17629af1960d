/*
 * Builds the tab strip for an object's detail page and picks the active tab. LoadHeader runs the
 * steps in order: it sets Id and Type, creates the header model, and then LoadTabs reads those
 * fields, after which SetActiveTab checks the requested tab against the built list. Templates get
 * only the property and diary tabs plus any custom tabs. Ordinary objects also get child objects
 * and attachments, and they get software or related tickets when permissions or modules allow.
 */
using static Mimerex.API.SD.Act;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Tickets;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Mimerex.API.Common.Model.CustomApps;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object
{
	public class ObjectHeaderDetailModel : DetailBaseHeaderModel
	{
		private IObjectService objectService = new ObjectService();

		/// <summary>
		/// Type only decides whether LoadTabs looks up the node to check IsTemplate. The default
		/// empty string skips that lookup.
		/// </summary>
		private string Type
		{
			get;
			set;
		}

		public void LoadHeader(int id, string tab, string type = "")
		{
			base.Id = id;
			this.Type = type;
			base.Header = new ObjectDetailHeaderModel(id);
			base.Tabs = LoadTabs();
			SetActiveTab(tab);
		}

		public override List<DetailBaseTabModel> LoadTabs()
		{
			bool flag = false;
			// Any other Type leaves flag false, so the node is treated as a non-template without
			// being read.
			if ((this.Type == "template" || this.Type == "object"))
			{
				Node node = this.objectService.GetById(base.Id);
				if (node != null)
				{
					flag = node.IsTemplate;
				}
			}
			List<DetailBaseTabModel> list = new List<DetailBaseTabModel>();
			DetailBaseTabModel item = new DetailBaseTabModel("property", Localization.Properties, GetTabUrl(base.Id, "property"), TicketLogMode.Client, null);
			list.Add(item);
			if (!flag)
			{
				TabIcon tabIcon2 = new TabIcon
				{
					Description = Localization.OpenInNewTab,
					HandlerName = "objects-openInNewTab-button",
					Name = "OpenInNewTab"
				};
				DetailBaseTabModel item2 = new DetailBaseTabModel("childObjects", Localization.ChildObjects, GetTabUrl(base.Id, "childObjects"), TicketLogMode.Client, tabIcon2);
				list.Add(item2);
				// The software tab needs one of the software-related roles and a node that is a
				// computer or a computer set.
				if (ObjectDetailSoftwareTabModel.Permissions && new ObjectService().IsComputerOrComputerSet(base.Id))
				{
					DetailBaseTabModel item3 = new DetailBaseTabModel("software", Localization.Software, GetTabUrl(base.Id, "software"), TicketLogMode.Client, null);
					list.Add(item3);
				}
				if (ActivationHelper.IsSdActivated)
				{
					DetailBaseTabModel item4 = new DetailBaseTabModel("relatedTickets", Localization.RelatedTickets, GetTabUrl(base.Id, "relatedTickets"), TicketLogMode.Client, null);
					list.Add(item4);
				}
				DetailBaseTabModel item5 = new DetailBaseTabModel("attachments", Localization.Attachments, GetTabUrl(base.Id, "attachments"), TicketLogMode.Client, null);
				list.Add(item5);
			}
			DetailBaseTabModel item6 = new DetailBaseTabModel("diary", Localization.Diary, GetTabUrl(base.Id, "diary"), TicketLogMode.Client, null);
			list.Add(item6);
			List<EntityTabShowResult> tabs = CustomTabs.GetTabs(Mimerex.API.Common.Model.CustomApps.Entity.Object, base.Id).ToList();
			foreach (EntityTabShowResult item7 in tabs)
			{
				// Custom tabs are named from their id, so id 12 gives "CustomView-12". The content
				// model's default case hands such names to CustomTabs.
				string name = "CustomView-" + item7.Id.ToString();
				list.Add(new DetailBaseTabModel(name, item7.Name, GetTabUrl(base.Id, name), TicketLogMode.Client, null));
			}
			return list;
		}

		protected string GetTabUrl(int Id, string tab)
		{
			// Produces a relative URL to Object/Index that carries the id and the tab as route
			// values.
			return new UrlHelper(HttpContext.Current.Request.RequestContext).Action("Index", "Object", new
			{
				Id,
				tab
			});
		}

		private void SetActiveTab(string tab)
		{
			// An empty tab, or one missing from the list, falls back to "property", which is
			// always added first. An example is "software" requested by a user without the roles.
			base.ActiveTab = (!string.IsNullOrEmpty(tab) && Enumerable.Any(base.Tabs, (DetailBaseTabModel t) => t.Name == tab)) ? tab : "property";
			// Each tab's Active flag is set to whether its name equals the chosen tab.
			base.Tabs.Map(delegate(DetailBaseTabModel t)
			{
				t.Active = (t.Name == base.ActiveTab);
				return true;
			});
		}
	}
}
