/*
 * Holds the SCCM connections grid for its list page and creates it on construction.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.SettingsAM
{
    public class SccmConnectionsViewModel
    {
        public SccmConnectionsGrid Grid { get; set; }

        public SccmConnectionsViewModel()
        {
            Grid = new SccmConnectionsGrid();
        }
    }
}
