using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>A day (or half day, bHalf) a person is off, of a kind (tTimeOffKind).</summary>
    [Table("dbo.tTimeOff")]
    public class tTimeOff
    {
        [Key]
        public virtual int iTimeOffId { get; set; }
        public virtual int liPersonId { get; set; }
        public virtual int liTimeOffKindId { get; set; }
        public virtual DateTime dTimeOff { get; set; }
        public virtual bool bHalf { get; set; }
        public virtual string mNotes { get; set; }
        public virtual DateTime dCreated { get; set; }
        public virtual int? liCreatedPersonId { get; set; }
        public virtual DateTime? dModified { get; set; }
        public virtual int? liModifiedPersonId { get; set; }

        /// <summary>The person's days off in the month, in order.</summary>
        public static IEnumerable<tTimeOff> Get(int personId, int month, int year)
        {
            var from = new DateTime(year, month, 1);
            var to = from.AddMonths(1);
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tTimeOff>(@"
SELECT * FROM tTimeOff
WHERE liPersonId = @personId AND dTimeOff >= @from AND dTimeOff < @to
ORDER BY dTimeOff", new { personId, from, to }, scope.Transaction).ToList();
            }
        }
    }
}
