/*
 * Maps dbo.TicketAlertTypeLoc: for one LocaleId, the MsgTemplateNoParams and MsgTemplateParam1
 * texts of the alert type given by TicketAlertTypeId.
 */
using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TicketAlertTypeLoc")]
    public class TicketAlertTypeLoc
    {
        public virtual Int32 LocaleId { get; set; }
        public virtual String MsgTemplateNoParams { get; set; }
        public virtual String MsgTemplateParam1 { get; set; }
        public virtual Int32 TicketAlertTypeId { get; set; }
    }
}
