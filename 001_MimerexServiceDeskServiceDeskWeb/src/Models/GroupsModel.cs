/*
 * Page model whose only content is a newly built groups grid.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Groups;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class GroupsModel
    {
        public GroupsGrid Grid { get; set; }

        public GroupsModel()
        {
            Grid = new GroupsGrid();
        }
    }
}
