using System;
using Microsoft.Data.SqlClient;

namespace Mimerex.Apps.API
{
    /// <summary>
    /// A command of a script offered outside any ticket. Run returns whether it succeeded, the
    /// message for the person and the address to open.
    /// </summary>
    public interface IGeneralCommand
    {
        CommandDesc CommandDesc { get; set; }
        Tuple<bool, string, string> Run(SqlConnection con, int personId);
        bool Show(SqlConnection con, int personId);
    }
}
