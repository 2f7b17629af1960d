/*
 * Reads the version record from tDb inside the scope's transaction. QueryFirstOrDefault maps the
 * first row, or returns null when the table is empty.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation
{
    public class DbRepository : IDbRepository
    {
        public tDb Get()
        {
            var sql = @"select iDbVersion, sDb, iDbLocaleId, [Version], MimerexVersion from tDb";
            using (var ctx = ConnectionScope.Get())
            {
                return ctx.Connection.QueryFirstOrDefault<tDb>(sql, null, ctx.Transaction);
            }
        }
    }
}
