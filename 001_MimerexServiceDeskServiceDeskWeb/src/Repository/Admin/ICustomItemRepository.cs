/*
 * Asks whether a named column of a given table appears in any query view.
 */
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Admin
{
    public interface ICustomItemRepository
    {
        bool ExistsColumnInAnyQueryView(string referencingTable, string columnName);
    }
}
