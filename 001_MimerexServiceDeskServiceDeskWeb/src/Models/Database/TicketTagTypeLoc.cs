/*
 * Maps dbo.TicketTagTypeLoc rows, giving the name of one TicketTagType in the locale named by
 * LocaleId.
 */
using System.Web;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TicketTagTypeLoc")]
    public class TicketTagTypeLoc
    {
        public virtual int TicketTagTypeId { get; set; }
        public virtual int LocaleId { get; set; }
        public virtual string Name { get; set; }
    }
}
