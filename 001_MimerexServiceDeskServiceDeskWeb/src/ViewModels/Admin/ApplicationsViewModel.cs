/*
 * Holds the admin applications grid, creating an empty ApplicationsGrid in the constructor so Grid
 * is never null after construction.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Applications;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin
{
    public class ApplicationsViewModel
    {
        public ApplicationsGrid Grid { get; set; }

        public ApplicationsViewModel()
        {
            Grid = new ApplicationsGrid();
        }
    }
}
