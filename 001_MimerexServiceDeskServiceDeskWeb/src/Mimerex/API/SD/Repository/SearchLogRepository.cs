using System;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.API.SD.Repository
{
    /// <summary>
    /// Stores what a person searched for; an unset time stamp becomes the current UTC time.
    /// </summary>
    public class SearchLogRepository : ISearchLogRepository
    {
        public void Create(SearchLog searchLog)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                searchLog.id = scope.Connection.ExecuteScalar<int>(@"
INSERT INTO SearchLog (PersonId, Query, TimeStamp) VALUES (@personId, @query, @timeStamp);
SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    new
                    {
                        personId = searchLog.PersonId,
                        query = searchLog._Query,
                        timeStamp = searchLog.TimeStamp == default(DateTime) ? DateTime.UtcNow : searchLog.TimeStamp
                    }, scope.Transaction);
            }
        }
    }
}
