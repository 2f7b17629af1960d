/*
 * Builds the admin sections view from the current user's setting: when AdminSectionShowedAsGrid is
 * true only grid is created, otherwise only tree, starting at 0. The other field stays null.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
	public class SectionsModel
	{
		public int? SelectedSectionId { get; set; }

		public SectionsGrid grid;
		public SectionsTreeModel tree;

		public SectionsModel(UrlHelper Url, int? sectionId = null)
		{
			SelectedSectionId = sectionId;

			if (CurrentUserSettings.AdminSectionShowedAsGrid.Value)
			{
				grid = new SectionsGrid();
			}
			else
			{
				tree = new SectionsTreeModel(0, Url);
			}
		}
	}
}
