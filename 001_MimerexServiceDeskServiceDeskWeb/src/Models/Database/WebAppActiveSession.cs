using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// A signed-in forms session: the GUID in the sign-in ticket, its person and expiry, and the
    /// address it is bound to (null for any address).
    /// </summary>
    public class WebAppActiveSession
    {
        public int PersonId { get; set; }
        public DateTime ExpireDate { get; set; }
        public Guid TicketGUID { get; set; }
        public string ClientAddress { get; set; }
    }
}
