/*
 * Wraps a UsersGrid and creates it in the constructor, so grid is set as soon as the model exists.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Users;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{

    public class UsersModel
    {
        public UsersGrid grid;

        public UsersModel()
        {
            this.grid = new UsersGrid();
        }
    }
}
