/*
 * Maps dbo.TicketRelationTypeBehavior; lacking [Key], Dapper.Contrib takes the property named id
 * as key by convention.
 */
using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TicketRelationTypeBehavior")]
    public class TicketRelationTypeBehavior
    {
        public virtual int id { get; set; }
        public virtual String _TicketRelationTypeBehavior { get; set; }
    }
}
