/*
 * Deletes the single tProperty row with the given id through the ambient ConnectionScope. An id
 * with no row deletes nothing and raises no error.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation
{
    public class DbPropertyRepository : IDbPropertyRepository
    {
        public void Remove(int id)
        {
            var sql = "delete from tProperty where id = @id";
            using (var ctx = ConnectionScope.Get())
            {
                ctx.Connection.Execute(sql, new { id }, ctx.Transaction);
            }
        }
    }
}
