/*
 * Dapper.Contrib entity for a row of dbo.TenantSecurityChangeLog: the diagnostics log's columns
 * without Callsite and Exception, with a database-generated [Key] id.
 */
using Dapper.Contrib.Extensions;
using System;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TenantSecurityChangeLog")]
    public class TenantSecurityChangeLog
    {
        public virtual string Application { get; set; }
        [Key]
        public virtual int id { get; set; }
        public virtual DateTime LoggedDate { get; set; }
        public virtual int LogLevelId { get; set; }
        public virtual string Message { get; set; }
        public virtual string Parameters { get; set; }
    }
}
