/*
 * Decides whether a ticket state allows ad hoc approval. The state must be a non-removed approval
 * state that does not auto-start approval, and it must either transit to all states or define none
 * of the rejected, canceled, approved or expired targets.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation
{
    public class TicketStateRepository : ITicketStateRepository
    {
        public bool IsAdHocApprovalEnabled(int stateId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // The CASE always yields 0 or 1, so an unknown or removed state id gives false.
                return scope.Connection.ExecuteScalar<int>(
                    $@"
                select case when exists(
	                select 1 from TicketState 
	                where 
		                IsApprovalState = 1 
		                AND ApprovalAutoStart = 0 
		                AND (TransitToAllStates=1 OR (OnRejectedStateId IS NULL AND OnCanceledStateId IS NULL AND OnApprovalStateId IS NULL AND OnExpiredStateId IS NULL))
		                AND id=@stateId
                        AND Removed IS NULL
						)
	                then 1 else 0 end as AdHocEnabled",
                    new { stateId }, transaction: scope.Transaction) == 1;
            }
        }
    }
}
