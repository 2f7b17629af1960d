/*
 * Lists shared views not marked removed: either all of them with the owner's name, or only the ids
 * a given person may see. Both queries run through Dapper inside one connection scope with its
 * transaction.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation
{
    public class GridRepository: IGridRepository
    {
        public List<SharedViewExtended> GetAllSharedViews()
        {
            using (var scope = ConnectionScope.Get())
            {
                // The inner join to tPerson drops any view whose owner has no person row, and the
                // owner's name comes back as OwnerPersonName.
                var query = @"
	                    select sw.*, p.sPerson as OwnerPersonName 
                        from SharedView sw 
                        join tPerson p on p.iPersonId = sw.OwnerPersonId
                        where sw.Removed is null";

                    var list = scope.Connection.Query<SharedViewExtended>(query, transaction: scope.Transaction)
                        .AsList();
               
                return list;
            }
        }

        public List<int> GetAllSharedViewsForUser(int personId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // A person sees views sent to them directly, views sent to a role they hold, and
                // views they own. Union removes duplicates, so owning view 1 and receiving views 1
                // and 2 through a role gives ids 1 and 2. The left join keeps direct recipients
                // whose row matches no role.
                var query = @"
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

                // Dapper buffers the rows by default, so the list is complete before the scope is
                // disposed.
                var ids = scope.Connection.Query<int>(query, new { personId }, transaction: scope.Transaction)
                    .AsList();

                return ids;
            }
        }
    }
}
