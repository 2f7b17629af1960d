/*
 * Holds a TeamManagementGrid for one person, with its saved state loaded in the constructor, plus
 * a flag for showing only direct subordinates.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class TeamManagementModel
    {
        public TeamManagementModel(int personId)
        {
            tmGrid = new TeamManagementGrid(personId);
            tmGrid.LoadState();
        }
        public TeamManagementGrid tmGrid { get; set; }
        /// <summary>
        /// Zobrazovat pouze podrizene
        /// </summary>
        public bool ShowOnlyDirectSubordinates { get; set; }
    }
}
