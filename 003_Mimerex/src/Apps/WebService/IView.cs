using System.Data.SqlClient;

namespace Mimerex.Apps.WebService
{
    /// <summary>A view of a script shown on a ticket: Show returns its HTML.</summary>
    public interface IView
    {
        int id { get; set; }
        string name { get; set; }
        string Show(SqlConnection Con, SqlTransaction Trans, int ticketId, int personId);
    }
}
