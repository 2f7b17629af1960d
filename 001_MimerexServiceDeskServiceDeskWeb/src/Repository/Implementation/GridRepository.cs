/*
 * Reads shared grid views that have not been removed. It returns either the full list with each
 * owner's name, or only the ids one person may see. Each query runs in its own connection scope
 * and returns a materialized list.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using System.Collections.Generic;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Grid;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Implementation
{
    public class GridRepository : IGridRepository
    {
        public List<SharedViewExtended> GetAllSharedViews()
        {
            using (var connection = ConnectionScope.Get())
            {
                // The inner join on tPerson drops any view whose owner has no person row. The
                // owner's name maps to OwnerPersonName on SharedViewExtended.
                string sqlCommand = @"
	                    select sw.*, p.sPerson as OwnerPersonName 
                        from SharedView sw 
                        join tPerson p on p.iPersonId = sw.OwnerPersonId
                        where sw.Removed is null";

                return connection.Connection.Query<SharedViewExtended>(sqlCommand, null, connection.Transaction).AsList<SharedViewExtended>();
            }
        }

        public List<int> GetAllSharedViewsForUser(int personId)
        {
            using (var connection = ConnectionScope.Get())
            {
                // A person sees a view if a recipient row names them directly, names a role they
                // hold, or if they own the view. The left join keeps recipient rows that name only
                // a person. UNION drops duplicates, so a view that is both owned and shared
                // appears once.
                string sqlCommand = @"
                    select sw.id
                    from SharedView sw 
                    join SharedViewRecipient swg on sw.id = swg.SharedViewId 
                    left join tRolePerson rp on swg.RoleId = rp.liRolePersonRoleId
                    where (rp.liRolePersonPersonId = @personId or swg.PersonId = @personId)
	                    and sw.Removed is null

                    union 

                    select sw.id
                    from SharedView sw 
                    where sw.OwnerPersonId = @personId
	                    and sw.Removed is null";

                return connection.Connection.Query<int>(sqlCommand, new { personId = personId }, connection.Transaction).AsList();
            }
        }
    }
}
