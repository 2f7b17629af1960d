/*
 * Maps dbo.tNodeProduct rows through Dapper.Contrib, with nullable node and product ids and a
 * required liSwPresenceId.
 */
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.tNodeProduct")]
    public class tNodeProduct
    {
        public virtual int? liNodeId { get; set; }

        public virtual int? liProductId { get; set; }

        public virtual int liSwPresenceId { get; set; }
    }
}
