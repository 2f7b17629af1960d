using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// Settings of the transfer confirmation alerts (one row): the hour (UTC) they are sent at,
    /// after how many days the team alert repeats (null: it does not) and whether a person must
    /// sign in again to confirm a transfer.
    /// </summary>
    [Table("dbo.TransferConfirmAlertConfig")]
    public class TransferConfirmAlertConfig
    {
        public virtual double SendTimeHour { get; set; }
        public virtual int? RepeatTeamAlertAfterDays { get; set; }
        public virtual bool RequireUserAuthentication { get; set; }

        /// <summary>The settings row (the schema creates it).</summary>
        public static TransferConfirmAlertConfig Get()
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<TransferConfirmAlertConfig>("SELECT TOP 1 * FROM TransferConfirmAlertConfig", transaction: scope.Transaction);
            }
        }
    }
}
