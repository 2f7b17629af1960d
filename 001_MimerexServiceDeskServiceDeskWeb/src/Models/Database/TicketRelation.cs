using System;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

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

        /// <summary>
        /// Refuses a relation of a ticket with itself and a second relation of two tickets that
        /// are related already (in either direction, not removed); true otherwise.
        /// </summary>
        public bool CheckDuplicity()
        {
            if (BeginHdTicketId == EndHdTicketId)
                throw new ValidationException("RelationTypeId", Localization.BeginAndEndObjectCannotBeTheSame);
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                bool exists = scope.Connection.ExecuteScalar<int>(@"
SELECT COUNT(*) FROM TicketRelation
WHERE Removed IS NULL AND id <> @id
    AND ((BeginHdTicketId = @begin AND EndHdTicketId = @end) OR (BeginHdTicketId = @end AND EndHdTicketId = @begin))",
                    new { id, begin = BeginHdTicketId, end = EndHdTicketId }, scope.Transaction) > 0;
                if (exists)
                    throw new ValidationException("RelationTypeId", Localization.AlreadyInDb);
            }
            return true;
        }
    }
}
