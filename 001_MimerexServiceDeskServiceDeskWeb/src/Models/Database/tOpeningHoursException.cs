using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>An exception of opening hours: from dFrom to dTo it is open (bOpen) or closed.</summary>
    [Table("dbo.tOpeningHoursException")]
    public class tOpeningHoursException
    {
        [Key]
        public virtual int iOpeningHoursExceptionId { get; set; }
        public virtual int liOpeningHoursId { get; set; }
        public virtual DateTime dFrom { get; set; }
        public virtual DateTime dTo { get; set; }
        public virtual bool bOpen { get; set; }
        public virtual string mNotes { get; set; }

        public static IEnumerable<tOpeningHoursException> GetOpeningHoursExceptionsForOpeningHours(int openingHoursId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tOpeningHoursException>(
                    "SELECT * FROM tOpeningHoursException WHERE liOpeningHoursId = @openingHoursId ORDER BY dFrom",
                    new { openingHoursId }, scope.Transaction).ToList();
            }
        }
    }
}
