/*
 * Looks up persons by node id and counts the assets linked to a user node. Both methods run raw
 * SQL through Dapper on the ambient ConnectionScope connection and transaction.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation
{
    public class PersonRepository : IPersonRepository
    {
        public tPerson GetByNodeId(int nodeId)
        {
            using (var ctx = ConnectionScope.Get())
            {
                // The left join adds vAssetUserPerson columns to each person for the NodeId
                // filter. The first matching row is mapped to tPerson, and null comes back when no
                // row matches.
                var sql = @"select * from tPerson P
                    left join vAssetUserPerson AUP on P.iPersonId = AUP.PersonId 
                    where NodeId = @nodeId";
                return ctx.Connection.QueryFirstOrDefault<tPerson>(sql, new { nodeId }, ctx.Transaction);
            }
        }

        public int GetPersonAssetCount(int userNodeId, int personId)
        {
            using (var ctx = ConnectionScope.Get())
            {
                // Counts asset nodes linked to the user node in two ways. The first branch takes
                // assets under the node in tblNodeParent, unless an inherited intKindCode 145
                // value points them to a different node. The second takes active assets whose
                // intKindCode 145 value points to this node but that are not under it. Only the
                // second branch checks IsActive, and UNION counts each node once.
                var sql = @"SELECT count(*) from (
                                select n.intNodeId
                                FROM tblNode n
                                INNER JOIN vPropertyKind_Asset A ON n.intNodeId = A.intNodeId
                                WHERE exists(select 1 from tblNodeParent np where np.lintParentNodeId=@userNodeId and np.lintNodeId=n.intNodeId)
                                AND n.intNodeId NOT IN (SELECT lintNodeId FROM vPropertyKindInherited WHERE intKindCode = 145 AND NodeIdValue IS NOT NULL AND NodeIdValue <> @userNodeId)

                                union

                                select n.intNodeId
                                FROM tblNode n
                                INNER JOIN vPropertyKind_Asset A ON n.intNodeId = A.intNodeId
                                WHERE n.IsActive = 1 and n.intNodeId IN (SELECT lintNodeId FROM vPropertyKindInherited WHERE intKindCode = 145 AND NodeIdValue = @userNodeId)
                                AND n.intNodeId NOT IN (SELECT lintNodeId FROM tblNodeParent WHERE lintParentNodeId = @userNodeId)
                            ) as asset
                            ";
                return ctx.Connection.QuerySingleOrDefault<int>(sql, new { userNodeId, personId }, ctx.Transaction);
            }
        }
    }
}
