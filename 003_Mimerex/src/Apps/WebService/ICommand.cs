using System;
using System.Data.SqlClient;
using Mimerex.Apps.API;

namespace Mimerex.Apps.WebService
{
    /// <summary>
    /// A command of a script offered on a ticket. Run returns whether it succeeded, the message
    /// for the person and the address to open.
    /// </summary>
    public interface ICommand
    {
        CommandDesc CommandDesc { get; set; }
        Tuple<bool, string, string> Run(SqlConnection Con, int ticketId, int personId);
        bool Show(SqlConnection Con, int ticketId, int personId);
    }
}
