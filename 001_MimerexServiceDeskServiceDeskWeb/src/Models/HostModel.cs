/*
 * Returns the id of one tPerson row flagged as guest (bPersonGuest = 1). When no such row exists,
 * SingleOrDefault on the empty int result gives 0.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class HostModel
    {
        public static int GetHostId()
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var res = scope.Connection.Query<int>(@"SELECT TOP 1 iPersonId FROM tPerson WHERE bPersonGuest = 1", null, scope.Transaction).SingleOrDefault();
                return res;
            }
        }
    }
}
