/*
 * Gives the partial person controller a parameterless constructor that passes fixed
 * team-management site and SD application identifiers to its base class.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    public partial class PersonController : Controller
    {
        public PersonController() : base(SiteIds.TeamManagement, AppIds.SD)
        {
        }
    }
}
