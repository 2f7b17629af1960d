/*
 * Maps dbo.tOpeningHoursCache rows through Dapper.Contrib, holding a from/to date range for an
 * opening-hours id with its nTotalDays value.
 */
using Dapper.Contrib.Extensions;
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.tOpeningHoursCache")]
    public class tOpeningHoursCache
    {
        public virtual DateTime dFrom { get; set; }

        public virtual DateTime dTo { get; set; }

        public virtual int liOpeningHoursId { get; set; }

        public virtual double nTotalDays { get; set; }
    }
}
