/*
 * Maps dbo.TimeZone rows: a display name and uid string per id; the name clashes with
 * System.TimeZone where both namespaces are imported.
 */
using System;
using System.Web;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TimeZone")]
    public class TimeZone
    {
        public virtual string DisplayName { get; set; }
        [Key]
        public virtual int id { get; set; }
        public virtual string uid { get; set; }
    }
}
