using Microsoft.Data.SqlClient;

namespace Mimerex.Apps.API
{
    /// <summary>A script run periodically.</summary>
    public interface IPeriodicAction
    {
        string Name { get; set; }
        void OnPeriod(SqlConnection con);
    }
}
