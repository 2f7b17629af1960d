using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using tWorkLoad = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tWorkLoad;

namespace Mimerex.API.SD
{
    /// <summary>
    /// A person's work loads: the hours a day they work from dStart until dEnd (exclusive; no
    /// end means from then on), which attendance compares worked time with.
    /// </summary>
    public static class WorkLoad
    {
        private static tWorkLoad Row(tWorkLoad workLoad)
        {
            return new tWorkLoad
            {
                iWorkLoadId = workLoad.iWorkLoadId,
                liPersonId = workLoad.liPersonId,
                dStart = workLoad.dStart,
                dEnd = workLoad.dEnd,
                iWorkHoursPerDay = workLoad.iWorkHoursPerDay
            };
        }

        /// <summary>Saves a new work load; returns its id (also set on it).</summary>
        public static int Add(tWorkLoad workLoad)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var row = Row(workLoad);
                row.iWorkLoadId = 0;
                workLoad.iWorkLoadId = (int)scope.Connection.Insert(row, scope.Transaction);
                return workLoad.iWorkLoadId;
            }
        }

        public static void Update(tWorkLoad workLoad)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.Connection.Update(Row(workLoad), scope.Transaction);
            }
        }

        public static void Delete(int workLoadId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.Connection.Delete(new tWorkLoad { iWorkLoadId = workLoadId }, scope.Transaction);
            }
        }
    }
}
