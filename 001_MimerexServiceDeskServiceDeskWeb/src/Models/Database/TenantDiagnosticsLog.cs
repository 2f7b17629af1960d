/*
 * Dapper.Contrib entity for one row of dbo.TenantDiagnosticsLog, holding a logged message with its
 * level, time, application, call site, exception text and parameters; the [Key] id is generated by
 * the database, so Insert leaves it out.
 */
using Dapper.Contrib.Extensions;
using System;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TenantDiagnosticsLog")]
    public class TenantDiagnosticsLog
    {
        public virtual string Application { get; set; }
        public virtual string Callsite { get; set; }
        public virtual string Exception { get; set; }
        [Key]
        public virtual int id { get; set; }
        public virtual DateTime LoggedDate { get; set; }
        public virtual int LogLevelId { get; set; }
        public virtual string Message { get; set; }
        public virtual string Parameters { get; set; }
    }
}
