/*
 * Reads opening-hours records and refreshes a database-side cache for one of them through a stored
 * procedure. Each method opens a connection scope and passes the scope's transaction with its
 * command.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Dapper.Contrib.Extensions;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation
{
    public class OpeningHoursRepository : IOpeningHoursRepository
    {
        public void UpdateCache(int openingHoursId)
        {
            // The using declaration keeps the scope until the method returns, so the procedure
            // call below runs inside it.
            using var cs = ConnectionScope.Get();
            // The procedure's parameter is named pOpeningHoursId. The C# name must match it
            // exactly.
            cs.Connection.Query("spOpeningHoursCache_Update", new {pOpeningHoursId = openingHoursId }, cs.Transaction, commandType: CommandType.StoredProcedure);
        }

        public tOpeningHours GetById(int openingHoursId)
        {
            using (var cs = ConnectionScope.Get())
            {
                return cs.Connection.Get<tOpeningHours>(openingHoursId, cs.Transaction);
            }
        }

        public IEnumerable<tOpeningHours> FindOpeningHours(string searchQuery)
        {
            using (var cs = ConnectionScope.Get())
            {
                // A null searchQuery returns every row. Otherwise a name matches if it contains
                // the text anywhere, ignoring case and accents. For example, "office" matches
                // "Main Office". An empty string matches every name that is not null.
                return cs.Connection.Query<tOpeningHours>(@"select * from tOpeningHours 
                      where (@searchQuery IS NULL OR sOpeningHours LIKE '%' + @searchQuery + '%' COLLATE Latin1_General_CI_AI) 
                      order by sOpeningHours asc", new { searchQuery }, cs.Transaction);
            }
        }
    }
}
