/*
 * Runs read-only lookups of nodes in tblNode through Dapper. Each method opens a `ConnectionScope`
 * and passes its transaction, so the query joins whatever transaction the scope carries. Each
 * method returns results straight from Dapper's buffered `Query`, which reads them before the
 * scope is disposed.
 */
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    public class ObjectsRepository : IObjectsRepository
    {
        public IEnumerable<int> GetObjectsByClassIds(IEnumerable<int> classIds)
        {
            // Dapper expands `@classIds` into a parameter list. The int mapping reads only the
            // first column of each `select *` row.
            var sql = @"select * from tblNode where lintClassId in @classIds";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>(sql, new { classIds }, scope.Transaction);
            }
        }

        public IEnumerable<RelationObjectViewModel> GetObjectsByName(string suggest)
        {
            // A null or empty `suggest` returns every active node. Otherwise the match is a case-
            // and accent-insensitive substring test: "serv" matches "Server01".
            var sql = @"select
                        n.intNodeId[Id],
	                    n.txtName[Name],
	                    n.lintIconId[IconId],
                        n.txtPath[Path]
                        from tblNode n
                        where n.IsActive = 1 and (n.txtName LIKE N'%' + @suggest + N'%' COLLATE Latin1_General_CI_AI OR @suggest IS NULL OR @suggest = '')";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<RelationObjectViewModel>(sql, new { suggest }, scope.Transaction);
            }
        }

        public IEnumerable<object> SuggestOrganizations(string sample, bool isAdmin, bool modify, int personId)
        {
            // `modify` chooses which rights view, modify or read, limits non-admin results.
            var licRight = modify ? "vLicRight_Modify" : "vLicRight_Read";
            // The SQL is assembled with `string.Format`. For admins, the slots become an empty
            // join, class 51, no rights filter and an Id 0 "unassigned" row. For non-admins, the
            // left join plus `rights.PersonId = @personId` keeps only nodes with a rights row for
            // that person. Their "unassigned" row appears only if the rights view holds a
            // null-NodeId row for them. The `union` drops duplicates, and the outer `sample`
            // filter also applies to the "unassigned" row.
            var sql = string.Format(@"
                select * from (
                    select nc.intNodeId Id,
	                    p.txtValue as Name
                    from tblNode nc
                    join vPropertyKind p on p.lintNodeId = nc.intNodeId and p.intKindCode = 48
                    {0}
                    where nc.lintClassId = {1} {2} and nc.IsActive = 1 
                    union 
                    {3}
                    ) res
	                where (res.Name LIKE N'%' + @sample + N'%' COLLATE Latin1_General_CI_AI OR @sample IS NULL OR @sample = '') order by Name",
                isAdmin ? "" : ("left join " + licRight + " rights on rights.NodeId = nc.intNodeId"),
                51,
                isAdmin ? "" : "and rights.PersonId = @personId",
                isAdmin ? "select 0 Id, @unassigned Name" :
                    "select TOP 1 ISNULL(NodeId,0) Id, @unassigned Name from " + licRight + " where NodeId is null and  PersonId = @personId");

            using (var scope = ConnectionScope.Get())
            {
                // The rows come back as untyped dynamic objects with `Id` and `Name` columns.
                return scope.Connection.Query(sql, new { sample, personId, unassigned = Resources.Localization.Unassigned }, scope.Transaction);
            }
        }
    }
}
