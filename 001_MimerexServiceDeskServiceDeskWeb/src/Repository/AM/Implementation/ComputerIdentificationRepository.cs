/*
 * Maintains tblComputerIdClass, a plain list of class ids, and reads a default set of class ids
 * from the template tree. Calling Insert and Delete(ids) with the same list leaves the table
 * holding exactly those listed ids that exist in tblClass. Delete() empties the table. Every
 * statement runs on the connection and transaction of a scope from ConnectionScope, and reads are
 * buffered before the scope is disposed.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    public class ComputerIdentificationRepository : IComputerIdentificationRepository
    {
        public IEnumerable<int> Get()
        {
            var sql = "select lintClassId from tblComputerIdClass";

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>(sql, null, scope.Transaction, buffered: true);
            }
        }
        /// <summary>
        /// Finds template nodes whose class is a computer class named by the
        /// AM.DefaultComputerClass property. When several match, it keeps only the lowest node id.
        /// It then returns the classes of that node's children, limited to 8, 13 and 15. If no
        /// template matches, the result is empty.
        /// </summary>
        public IEnumerable<int> GetDefaultComputerComponents()
        {
            var sql = @"select
	n.lintClassId
from (	--default PC v sablone (minimalni nodeID v pripade duplicit)
		select
			min(pc.intNodeId) MinNodeId
		from tblNode pc
			join tblClass c on c.intClassId=pc.lintClassId and c.bComputer=1	--pocitac
			join tProperty p on p.iPropertyValue=pc.lintClassId and p.sProperty='AM.DefaultComputerClass'	--default pocitac
		where pc.IsTemplate = 1
	) tpc
	join tblNodeParent np on np.lintParentNodeId=tpc.MinNodeId	--podrazene pocitace ze sablon
	join tblNode n on n.intNodeId=np.lintNodeId
	where lintClassId in (8, 13, 15)";

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>(sql, null, scope.Transaction, buffered: true);
            }
        }

        /// <summary>
        /// Ids absent from tblClass are skipped, and so are ids already in the table, so repeating
        /// a call adds no duplicates.
        /// </summary>
        public void Insert(List<int> ids)
        {
            var sql = @"insert into tblComputerIdClass
                            select intClassId from tblClass 
                            where intClassId in @ids and intClassId not in (select lintClassId from tblComputerIdClass)";

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new { ids }, scope.Transaction);
            }
        }

        /// <summary>
        /// Removes every row whose class id is not in the list, which is the opposite direction of
        /// Insert.
        /// </summary>
        public void Delete(List<int> ids)
        {
            var sql = "delete from tblComputerIdClass where lintClassId not in @ids";

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new { ids }, scope.Transaction);
            }
        }

        public void Delete()
        {
            var sql = "delete from tblComputerIdClass";

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, null, scope.Transaction);
            }
        }
    }
}
