/*
 * Maps dbo.TicketSequence's only column, NextTicketId; the class marks no key.
 */
using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TicketSequence")]
    public class TicketSequence
    {
        public virtual Int32 NextTicketId { get; set; }
    }
}
