using Microsoft.Data.SqlClient;

namespace Mimerex.Apps.API
{
    /// <summary>A script run when an act of a ticket is created, changed or removed, in the caller's transaction.</summary>
    public interface IActAutoAction
    {
        string Name { get; set; }
        void OnActChanged(SqlConnection con, SqlTransaction trans, int actId, int personId, string properties);
        void OnActCreated(SqlConnection con, SqlTransaction trans, int actId, int personId);
        void OnActRemoved(SqlConnection con, SqlTransaction trans, int actId, int personId);
    }
}
