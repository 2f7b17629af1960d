/*
 * Calls spSetContextInfo with the person id and the server's current UTC time, which is declared
 * in the same batch. The call runs on the ambient connection and transaction.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation
{
    public class UtilsRepository : IUtilsRepository
    {
        public void SetContextInfo(int personId)
        {
            var sql = @"declare @date datetime = GETUTCDATE()
                            exec spSetContextInfo @personId, @date";
            using (var ctx = ConnectionScope.Get())
            {
                ctx.Connection.Execute(sql, new { personId }, ctx.Transaction);
            }
        }
    }
}
