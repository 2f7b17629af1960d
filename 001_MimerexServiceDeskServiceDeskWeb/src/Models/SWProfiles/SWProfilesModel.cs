/*
 * Page model for the profile list. Constructing it builds an SWProfilesGrid with its columns and
 * saved state.
 */
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SWProfiles
{
    public class SWProfilesModel
    {
        public SWProfilesGrid Grid { get; set; }

        public SWProfilesModel()
        {
            Grid = new SWProfilesGrid();
        }
    }
}
