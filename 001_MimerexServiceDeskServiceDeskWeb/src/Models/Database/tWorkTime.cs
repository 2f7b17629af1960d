using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// An attendance interval: a person worked from dStart to dStop (an open interval has no
    /// dStop yet).
    /// </summary>
    [Table("dbo.tWorkTime")]
    public class tWorkTime
    {
        [Key]
        public virtual int iWorkTimeId { get; set; }
        public virtual int liPersonId { get; set; }
        public virtual DateTime dStart { get; set; }
        public virtual DateTime? dStop { get; set; }
        public virtual DateTime? dStopped { get; set; }
        public virtual int? liStoppedPersonId { get; set; }
        public virtual string mNotes { get; set; }
        public virtual DateTime dCreated { get; set; }
        public virtual int? liCreatedPersonId { get; set; }
        public virtual DateTime? dModified { get; set; }
        public virtual int? liModifiedPersonId { get; set; }

        /// <summary>The person's intervals that overlap the month (UTC), in order.</summary>
        public static IEnumerable<tWorkTime> Get(int personId, int month, int year)
        {
            var from = new DateTime(year, month, 1);
            var to = from.AddMonths(1);
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tWorkTime>(@"
SELECT * FROM tWorkTime
WHERE liPersonId = @personId AND dStart < @to AND (dStop IS NULL OR dStop > @from)
ORDER BY dStart", new { personId, from, to }, scope.Transaction).ToList();
            }
        }
    }
}
