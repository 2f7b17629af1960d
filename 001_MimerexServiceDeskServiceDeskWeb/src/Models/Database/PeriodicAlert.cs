using System;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// An alert that runs its SQL query from StartDate on in its period (PeriodicAlertPeriod) and
    /// mails the rows found; ErrorMessage holds the error of the last run.
    /// </summary>
    [Table("dbo.PeriodicAlert")]
    public class PeriodicAlert
    {
        [Key]
        public virtual int id { get; set; }
        public virtual string Name { get; set; }
        public virtual string Description { get; set; }
        public virtual string SqlQuery { get; set; }
        public virtual bool RunOverAnalyticalDatabase { get; set; }
        public virtual bool AttachCSV { get; set; }
        public virtual DateTime StartDate { get; set; }
        public virtual bool IsEnabled { get; set; }
        public virtual int PeriodicAlertPeriodId { get; set; }
        public virtual DateTime? LastModified { get; set; }
        public virtual DateTime? LastSent { get; set; }
        public virtual string ErrorMessage { get; set; }

        /// <summary>The name of the period, when read with it.</summary>
        [Write(false)]
        public string PeriodName { get; set; }

        /// <summary>
        /// The alert with the name of its period; null when there is none.
        /// </summary>
        public static PeriodicAlert GetById(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<PeriodicAlert>(@"
SELECT PA.*, PAP.Name AS PeriodName FROM PeriodicAlert PA
LEFT JOIN PeriodicAlertPeriod PAP ON PA.PeriodicAlertPeriodId = PAP.id
WHERE PA.id = @id", new { id }, scope.Transaction);
            }
        }

        public static void Delete(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute("DELETE FROM PeriodicAlert WHERE id = @id", new { id }, scope.Transaction);
            }
        }

        public static void SetEnabled(int id, bool enabled)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute("UPDATE PeriodicAlert SET IsEnabled = @enabled, LastModified = @now WHERE id = @id",
                    new { id, enabled, now = DateTime.UtcNow }, scope.Transaction);
            }
        }
    }
}
