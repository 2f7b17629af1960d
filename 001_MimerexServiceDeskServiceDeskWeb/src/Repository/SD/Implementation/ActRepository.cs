/*
 * Checks whether an act was sent by or to the person recorded as the user of the ticket the act
 * belongs to, using the connection and transaction from ConnectionScope.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Mimerex.API.Common.Model.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation
{
    public class ActRepository: IActRepository
    {
        public bool IsRequesterAuthorOrRecipient(int actId)
        {
            using (var scope = ConnectionScope.Get())
            {
                string sql = @"
                    select 1
                    from tAct a
                    join tHdTicket t on t.iHdTicketId = a.liActHdTicketId
                    where a.iActId = @actId
                        and (a.liActFromPersonId = t.liHdTicketUserPersonId or a.liActToPersonId = t.liHdTicketUserPersonId
                        )";

                // The query returns 1 only when the join and condition match. With no row the
                // scalar is null, which Dapper turns into false, so an unknown act id also gives
                // false.
                return scope.Connection.ExecuteScalar<bool>(sql, new { actId }, scope.Transaction);
            }
        }
    }
}
