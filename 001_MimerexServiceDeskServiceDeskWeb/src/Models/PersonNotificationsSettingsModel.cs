/*
 * Wraps a PersonNotificationsGrid for the notification settings view. Constructing the model
 * creates the grid and loads its saved state through SetGrid, which can be called again to rebuild
 * it.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class PersonNotificationsSettingsModel
    {
        public PersonNotificationsGrid grid { get; set; }
        
        public PersonNotificationsSettingsModel()
        {
            this.SetGrid();
        }

        public void SetGrid()
        {
            this.grid = new PersonNotificationsGrid();
            this.grid.LoadState();
        }
    }
}
