using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace Mimerex.Apps.API
{
    /// <summary>A script run on the approval of a ticket: approved, rejected, approvers added or cancelled.</summary>
    public interface ITicketApprovalAutoAction
    {
        string Name { get; set; }
        void OnApproved(SqlConnection con, SqlTransaction trans, int ticketId, int approvalItemId);
        void OnRejected(SqlConnection con, SqlTransaction trans, int ticketId, int approvalItemId);
        void OnApproverAdded(SqlConnection con, SqlTransaction trans, int ticketId, IEnumerable<int> approvalItemIds);
        void OnApproverCanceled(SqlConnection con, SqlTransaction trans, int ticketId, IEnumerable<int> approvalItemIds);
    }
}
