/*
 * Maps rows of the dbo.TimeZoneBias table through Dapper.Contrib, pairing a time zone id with a
 * bias and an optional date range.
 */
using Dapper.Contrib.Extensions;
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TimeZoneBias")]
    public class TimeZoneBias
    {
        public virtual int Bias { get; set; }

        public virtual DateTime? FromDate { get; set; }
        public virtual int TimeZoneId { get; set; }

        public virtual DateTime? ToDate { get; set; }
    }
}
