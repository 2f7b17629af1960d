/*
 * Declares tColumn lookups: by id, by search text within one process, and whether a referencing
 * table's column appears in any query view.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common
{
    public interface ICustomItemRepository
    {
        bool ExistsColumnInAnyQueryView(string referencingTable, string columnName);

        IEnumerable<tColumn> FindColumnsForProcess(string searchQuery, int processId);

        tColumn GetById(int columnId);
    }
}
