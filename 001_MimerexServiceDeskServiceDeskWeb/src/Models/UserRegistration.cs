/*
 * Request model that carries only a login token for user registration.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class UserRegistration
    {
        public string LoginToken { get; set; }
    }
}
