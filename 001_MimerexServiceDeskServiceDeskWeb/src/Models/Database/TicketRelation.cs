using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// A relation of two tickets of a type (TicketRelationType): the begin ticket stands on the
    /// type's BeginName side. Removal is soft (Removed).
    /// </summary>
    [Table("dbo.TicketRelation")]
    public class TicketRelation
    {
        [Key]
        public virtual int id { get; set; }
        public virtual int TicketRelationTypeId { get; set; }
        public virtual int BeginHdTicketId { get; set; }
        public virtual int EndHdTicketId { get; set; }
        public virtual DateTime? Created { get; set; }
        public virtual int? CreatedByPersonId { get; set; }
        public virtual DateTime? Removed { get; set; }
        public virtual int? RemovedByPersonId { get; set; }
    }
}
