/*
 * Maps dbo.TicketRequestParticipant, one row per object pairing a PersonId with a TicketId.
 */
using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TicketRequestParticipant")]
    public class TicketRequestParticipant
    {
        public virtual Int32 PersonId { get; set; }
        public virtual Int32 TicketId { get; set; }
    }
}
