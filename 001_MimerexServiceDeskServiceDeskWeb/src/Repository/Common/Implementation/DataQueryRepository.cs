/*
 * Stores admin-defined data queries and who may see them. DataQuery rows are created, read and
 * updated through Dapper.Contrib. Permissions are DataQueryPermission rows that link a query to
 * either a PersonId or a RoleId. GetQueriesForUser resolves those rows through role membership,
 * and Execute asks SQL Server to describe the result columns of a query text without running it.
 * Each method opens its own ConnectionScope and passes along its transaction.
 */
using Mimerex.API.Common.Model.Database;

using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.DataQueries;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Dapper;
using Dapper.Contrib.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation
{
    public class DataQueryRepository : IDataQueryRepository
    {
        public void AddPermissionPerson(int id, IEnumerable<int> personIds)
        {
            using (var ctx = ConnectionScope.Get())
            {
                // Rows are taken from tPerson, so ids that match no person are ignored and an id
                // repeated in personIds is inserted once. Persons who already hold a grant for
                // this query are skipped, so calling this twice adds nothing new. Dapper expands
                // personIds into an IN list.
                var sql = @"INSERT INTO DataQueryPermission
                             (DataQueryId, PersonId)
                            SELECT @id, P.iPersonId
                              FROM tPerson P
                             WHERE P.iPersonId in @personIds and P.iPersonId NOT IN(select PersonId from DataQueryPermission where DataQueryId = @id and PersonId is not null)";
                ctx.Connection.Execute(sql, new { id, personIds }, ctx.Transaction);
            }
        }

        public void AddPermissionRole(int id, IEnumerable<int> roleIds)
        {
            using (var ctx = ConnectionScope.Get())
            {
                // Follows the same rules as the person grant, for role ids found in tRole and not
                // yet granted for this query.
                var sql = @"INSERT INTO DataQueryPermission
                             (DataQueryId, RoleId)
                            SELECT @id, R.iRoleId
                              FROM tRole R
                             WHERE R.iRoleId in @roleIds and R.iRoleId NOT IN(select RoleId from DataQueryPermission where DataQueryId = @id and RoleId is not null)";
                ctx.Connection.Execute(sql, new { id, roleIds }, ctx.Transaction);
            }
        }

        public void Create(DataQuery dataQuery)
        {
            using (var ctx = ConnectionScope.Get())
            {
                ctx.Connection.Insert(dataQuery, ctx.Transaction);
            }
        }

        public void Delete(int id)
        {
            using (var ctx = ConnectionScope.Get())
            {
                // The id is formatted into the ProfileValue name, so the saved result-grid layout
                // is deleted together with the query; for example, id 42 removes the value ending
                // in DataQueryResultGrid_42. The DataQuery row itself is matched through the @id
                // parameter.
                var sql = string.Format(@"delete DataQuery where id = @id
                             delete ProfileValue where ValueName = 'Software\ALC\Service Desk\Layout\Admin\DataQueryResultGrid_{0}'
                            ", id);
                ctx.Connection.Execute(sql, new { id }, ctx.Transaction);
            }
        }

        public void DeletePermission(int id, IEnumerable<int> roleIds, IEnumerable<int> personIds)
        {
            using (var ctx = ConnectionScope.Get())
            {
                // A permission row of this query is deleted when its PersonId is in personIds or
                // its RoleId is in roleIds.
                var sql = @"delete DataQueryPermission where DataQueryId = @id and (PersonId in @personIds or RoleId in @roleIds)";
                ctx.Connection.Execute(sql, new { id, roleIds, personIds }, ctx.Transaction);
            }
        }

        public void EnableOrDisable(int id, bool enable)
        {
            using (var ctx = ConnectionScope.Get())
            {
                var sql = @"update DataQuery set IsEnabled = @enable where id = @id";
                ctx.Connection.Execute(sql, new { id, enable }, ctx.Transaction);
            }
        }

        public IEnumerable<ColumnTypes> Execute(SelectCallbackResponse callback)
        {
            using (var ctx = ConnectionScope.Get())
            {
                // sys.dm_exec_describe_first_result_set describes the SQL text bound to @query,
                // which has to be among callback._whereParameters. Each column is matched to
                // sys.types to get its type name. An error row has no type id, so the cross apply
                // pairs it with every type, and distinct folds those copies into one row with an
                // empty Type and the error message. Rows are returned in column order.
                var sql = @"select distinct
	                            t.name Name,
	                            case when t.error_state is not null then '' else o.name end Type,
	                            t.system_type_id TypeId,
	                            column_ordinal as [Order],
	                            t.error_state as HasError,
	                            t.error_message as ErrorMessage
                            FROM sys.dm_exec_describe_first_result_set (@query, NULL, 0)  t
	                            cross apply sys.types o
                            where (t.system_type_id =  o.user_type_id) or (t.system_type_id is null and t.error_state is not null)
							order by column_ordinal
                            ";
                return ctx.Connection.Query<ColumnTypes>(sql, callback._whereParameters, ctx.Transaction);
            }
        }

        public DataQuery GetById(int id)
        {
            using (var ctx = ConnectionScope.Get())
            {
                return ctx.Connection.Get<DataQuery>(id, ctx.Transaction);
            }
        }

        public IEnumerable<Models.GroupMembers.Members> GetPermissions(int id)
        {
            using (var ctx = ConnectionScope.Get())
            {
                // Returns one list of grantees: persons with IsGroup 0 and a login that falls back
                // to SamAccountName, and roles with IsGroup 1, an empty login and no portrait.
                // UNION removes rows that are exact duplicates.
                var sql = @"select
		0 as IsGroup,
		P.sPerson as Name,
		isnull(P.sPersonLogin, P.SamAccountName) as Login,
		P.iPersonId as Id,
		P.PersonPortraitHash as PersonPortraitHash
	from tPerson P
	inner join DataQueryPermission DQP on P.iPersonId = DQP.PersonId
	where DQP.DataQueryId = @id

	union

	select
		1 as IsGroup,
		R.sRole as Name,
		'' as Login,
        R.iRoleId as Id,
        null as PersonPortraitHash
	from tRole R
	inner join DataQueryPermission DQP on R.iRoleId = DQP.RoleId
	where DQP.DataQueryId = @id";
                return ctx.Connection.Query<Models.GroupMembers.Members>(sql, new { id }, ctx.Transaction);
            }
        }

        public IEnumerable<DataQuery> GetQueriesForUser(int personId)
        {
            using (var ctx = ConnectionScope.Get())
            {
                // A query is listed only when it is enabled and is granted to the person directly
                // or to a role the person belongs to. Distinct keeps each query once, even when
                // several grants match.
                var sql = @"select distinct DQ.* from DataQuery DQ
	inner join DataQueryPermission DQP on DQ.id = DQP.DataQueryId
	left join tRolePerson RP on RP.liRolePersonRoleId = DQP.RoleId
	where (DQP.PersonId = @personId or RP.liRolePersonPersonId = @personId) and DQ.IsEnabled = 1";
                return ctx.Connection.Query<DataQuery>(sql, new { personId }, ctx.Transaction);
            }
        }

        public bool IsNameAlreadyUsed(int? id, string name)
        {
            using (var ctx = ConnectionScope.Get())
            {
                var sql = @"select id from DataQuery where Name = @name";
                // The name counts as taken when a row has it and that row's id differs from id.
                // For example, saving query 5 under its own name gives false, while a new query
                // (id null) with an existing name gives true.
                var i = ctx.Connection.QueryFirstOrDefault<int?>(sql, new { name }, ctx.Transaction);
                return i != null && i != id;
            }
        }

        public void Update(DataQuery dataQuery)
        {
            using (var ctx = ConnectionScope.Get())
            {
                ctx.Connection.Update(dataQuery, ctx.Transaction);
            }
        }

        public void UpdateQuery(int id, string query, string error)
        {
            using (var ctx = ConnectionScope.Get())
            {
                // The query text and its error message are written in one statement, so both
                // change together.
                var sql = @"update DataQuery set SqlQuery = @query, ErrorMessage = @error where id = @id";
                ctx.Connection.Execute(sql, new { id, query, error }, ctx.Transaction);
            }
        }

        public void CreateNewExample(DataQuery model)
        {
            using (var ctx = ConnectionScope.Get())
            {
                ctx.Connection.Insert(model, ctx.Transaction);
            }
        }

        public int ExampleCountWithSameName(string name)
        {
            using (var ctx = ConnectionScope.Get())
            {
                // Counts queries whose name contains name anywhere. For example, 'Tickets' also
                // counts 'Open Tickets' and 'Tickets (2)'.
                var sql = @"select count(*) from DataQuery where Name like '%' + @name + '%'";
                return ctx.Connection.ExecuteScalar<int>(sql, new { name }, ctx.Transaction);
            }
        }
    }
}
