using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// Week times of opening hours: open from nOpeningHour to nClosingHour (hours of the day) on
    /// the marked week days, valid from dValidSince until dInvalidSince.
    /// </summary>
    [Table("dbo.tWeekOpeningHours")]
    public class tWeekOpeningHours
    {
        [Key]
        public virtual int iWeekOpeningHoursId { get; set; }
        public virtual int liOpeningHoursId { get; set; }
        public virtual double nOpeningHour { get; set; }
        public virtual double nClosingHour { get; set; }
        public virtual bool bMonday { get; set; }
        public virtual bool bTuesday { get; set; }
        public virtual bool bWednesday { get; set; }
        public virtual bool bThursday { get; set; }
        public virtual bool bFriday { get; set; }
        public virtual bool bSaturday { get; set; }
        public virtual bool bSunday { get; set; }
        public virtual DateTime dValidSince { get; set; }
        public virtual DateTime? dInvalidSince { get; set; }

        public static IEnumerable<tWeekOpeningHours> GetWeekOpeningHoursForOpeningHours(int openingHoursId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tWeekOpeningHours>(
                    "SELECT * FROM tWeekOpeningHours WHERE liOpeningHoursId = @openingHoursId ORDER BY dValidSince, nOpeningHour",
                    new { openingHoursId }, scope.Transaction).ToList();
            }
        }
    }
}
