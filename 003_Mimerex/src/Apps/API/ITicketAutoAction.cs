using Microsoft.Data.SqlClient;

namespace Mimerex.Apps.API
{
    /// <summary>A script run when a ticket is created or changed, in the caller's transaction.</summary>
    public interface ITicketAutoAction
    {
        string Name { get; set; }
        void OnTicketChanged(SqlConnection con, SqlTransaction trans, int ticketId, int personId, string properties);
        void OnTicketCreated(SqlConnection con, SqlTransaction trans, int ticketId, int personId);
    }
}
