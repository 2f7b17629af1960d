/*
 * Maps dbo.TicketTagType rows: a tag type's id, name and color; per-locale names are in
 * TicketTagTypeLoc.
 */
using System.Web;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TicketTagType")]
    public class TicketTagType
    {
        public virtual string Color { get; set; }
        public virtual int id { get; set; }
        public virtual string Name { get; set; }
    }
}
