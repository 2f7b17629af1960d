/*
 * Reads and writes rows of tblProperty and runs the stored procedures that recalculate property
 * data and node names. Every method gets a `ConnectionScope` and passes `scope.Transaction`, so
 * several calls can share one transaction. The "Unify" methods use the given node as a template.
 * They make the top-level property rows (`ParentNodeId` null) of other nodes in its class match it
 * by adding, deleting or editing rows. They skip any node that has a parent of class 4 in
 * tblNodeParent. `LogRemove` writes a log entry for each top-level property of one kind across
 * that same set of nodes.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using System.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    public class PropertyRepository : IPropertyRepository
    {
        public tblProperty GetById(int propertyId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Dapper.Contrib looks the row up by the key of `tblProperty`. It returns null
                // when no row has that id.
                return scope.Connection.Get<tblProperty>(propertyId, scope.Transaction);
            }
        }

        public tblProperty GetByObjectId(int objectId, int kindId)
        {
            // Matches top-level and nested rows alike, because `ParentNodeId` is not filtered.
            // With no `order by`, the row picked among several is not fixed. Returns null when
            // none exist.
            var sql = @"select top 1 * from tblProperty p
                    where p.lintNodeId = @objectId and p.lintKindId = @kindId";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<tblProperty>(sql, new { objectId, kindId }, scope.Transaction);
            }
        }

        public void spConvertPropertiesToFloat(int kindId, string name)
        {
            using (var scope = ConnectionScope.Get())
            {     
                var parameters = new DynamicParameters();
                parameters.Add("@intKindId", kindId);
                parameters.Add("@newKindName", name);

                // Sends both values as named parameters to the stored procedure. The conversion
                // itself is done on the server.
                scope.Connection.Execute("spConvertPropertiesToFloat", parameters, scope.Transaction, null, System.Data.CommandType.StoredProcedure);
            }
        }

        public void spConvertPropertiesToDate(int kindId, string name)
        {
            using (var scope = ConnectionScope.Get())
            {
                var parameters = new DynamicParameters();
                parameters.Add("@intKindId", kindId);
                parameters.Add("@newKindName", name);

                // Takes the same parameter shape as the float conversion. Only the procedure name
                // differs.
                scope.Connection.Execute("spConvertPropertiesToDate", parameters, scope.Transaction, null, System.Data.CommandType.StoredProcedure);
            }
        }

        public bool IsPropertyFilledOnAnyObject(int kindId)
        {
            // `isnull(p.txtValue,'') != ''` treats null and empty text alike. Only top-level
            // values on active nodes count.
            var sql = @"select top 1 1 from tblProperty p 
                    join tblNode n on n.intNodeId = p.lintNodeId
                    where p.ParentNodeId is null and isnull(p.txtValue,'') != '' and n.IsActive = 1 and p.lintKindId = @kindId";
            using (var scope = ConnectionScope.Get())
            {
                // With no row, `QuerySingleOrDefault<int>` yields 0, so the result is false. The
                // query returns the constant 1 only when at least one filled value exists.
                return scope.Connection.QuerySingleOrDefault<int>(sql, new { kindId }, scope.Transaction) > 0;
            }
        }

        public void UpdatePropCache_Global()
        {
            var sql = @"exec spUpdatePropCache_All";
            using (var scope = ConnectionScope.Get())
            {
                // Runs with no parameters. Only the transaction is passed, by name.
                scope.Connection.Execute(sql, transaction: scope.Transaction);
            }
        }

        public void RecalcNameOrder_Type(int objectId)
        {
            var sql = @"exec spCalcNodeNameClass @objectId";
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new { objectId }, scope.Transaction);
            }
        }

        public void RecalcObjectName(int objectId)
        {
            var sql = @"EXEC spCalcNodeName @objectId";
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new { objectId }, scope.Transaction);
            }
        }

        public void RecalcObjectNameSubtree(int objectId)
        {
            var sql = @"EXEC spCalcNodeNameSubtree @objectId";
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new { objectId }, scope.Transaction);
            }
        }

        public void RecalcObjectNameList(string objectIds)
        {
            var sql = @"EXEC spCalcNodeNameList @objectIds";
            using (var scope = ConnectionScope.Get())
            {
                // `objectIds` is passed as one string parameter. How it is split is up to the
                // stored procedure.
                scope.Connection.Execute(sql, new { objectIds }, scope.Transaction);
            }
        }

        public void Remove(int propertyId)
        {
            var sql = @"DELETE FROM tblProperty WHERE intPropertyId = @propertyId";
            using (var scope = ConnectionScope.Get())
            {
                // Deletes by primary key. An id that matches nothing affects no rows and raises no
                // error.
                scope.Connection.Execute(sql, new { propertyId }, scope.Transaction);
            }
        }

        public void RemoveUnify(int objectId, int kindId)
        {
            // Deletes every top-level property of kind `@kindId` on nodes of the template's class,
            // but only if the template has no top-level property of that kind. The template's own
            // row can never match, because for it `pt` finds that same row. Example: if the
            // template has dropped kind 7, the kind-7 rows of its class-mates are deleted. If it
            // still has kind 7, nothing is deleted.
            var sql = string.Format(@"delete from p
                                from tblNode n
	                                join tblProperty p on n.intNodeId=p.lintNodeId and p.ParentNodeId is null
	                                join tblNode nt on nt.lintClassId=n.lintClassId and nt.intNodeId=@objectId
	                                left join tblProperty pt on pt.lintNodeId=nt.intNodeId and pt.lintKindId=p.lintKindId and pt.ParentNodeId is null
                                where pt.lintNodeId is null
	                                and p.lintKindId = @kindId
	                                and not exists (
			                                select 1 
			                                from tblNode n2 
				                                join tblNodeParent np on n2.intNodeId=np.lintParentNodeId and np.lintNodeId=n.intNodeId and n2.lintClassId={0}
			                                )", 4);

            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new { objectId, kindId }, scope.Transaction);
            }
        }

        public void EditUnify(int objectId)
        {
            // Copies `intState`, `intNameOrder` and `bolInheritable` from each template property
            // to the same-kind top-level property of every other node in the class.
            // `n.intNodeId!=nt.intNodeId` excludes the template itself. Only rows that differ are
            // updated, and `isnull(...,0)` makes null and 0 count as equal for state and name
            // order.
            var sql = string.Format(@"update p
                                set p.intState=pt.intState,
	                                p.intNameOrder=pt.intNameOrder,
	                                p.bolInheritable=pt.bolInheritable
                                from tblNode nt
	                                join tblProperty pt on pt.lintNodeId=nt.intNodeId and pt.ParentNodeId is null
	                                join tblNode n on n.lintClassId=nt.lintClassId and n.intNodeId!=nt.intNodeId
	                                join tblProperty p on p.lintNodeId=n.intNodeId and p.lintKindId=pt.lintKindId and p.ParentNodeId is null
                                where nt.intNodeId=@objectId
	                                and (isnull(p.intState,0)!=isnull(pt.intState,0) 
                                        or isnull(p.intNameOrder,0)!=isnull(pt.intNameOrder,0) 
                                        or p.bolInheritable!=pt.bolInheritable)
	                                and not exists (
			                                select 1 
			                                from tblNode n2 
				                                join tblNodeParent np on n2.intNodeId=np.lintParentNodeId and np.lintNodeId=n.intNodeId and n2.lintClassId={0}
			                                )", 4);
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new { objectId }, scope.Transaction);
            }
        }

        public void AddUnify(int objectId)
        {
            // Adds a top-level row for each template kind that a class-mate lacks, copying state,
            // inheritability and name order but not `txtValue`. The template is joined to itself
            // here, but its own rows are found by the left join and skipped.
            var sql = string.Format(@"INSERT INTO tblProperty (
	                                lintNodeId,
	                                lintKindId,
	                                intState,
	                                bolInheritable,
	                                intNameOrder
                                )
                                select 
	                                n.intNodeId,
	                                pt.lintKindId,
	                                pt.intState,
	                                pt.bolInheritable,
	                                pt.intNameOrder
                                from tblNode nt
	                                join tblProperty pt on pt.lintNodeId=nt.intNodeId and pt.ParentNodeId is null
	                                join tblNode n on n.lintClassId=nt.lintClassId
	                                left join tblProperty p on p.lintNodeId=n.intNodeId and p.lintKindId=pt.lintKindId and p.ParentNodeId is null
                                where nt.intNodeId=@objectId
	                                and p.lintNodeId is null
	                                and not exists (
			                                select 1 
			                                from tblNode n2 
				                                join tblNodeParent np on n2.intNodeId=np.lintParentNodeId and np.lintNodeId=n.intNodeId and n2.lintClassId={0}
			                                )", 4);
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new { objectId }, scope.Transaction);
            }        
        }

        public void LogRemove(int objectId, int kindId, int personId)
        {
            // Writes one log row per top-level property of kind `@kindId` on every node of the
            // template's class, the template included, dated in UTC with log kind 4. The message
            // comes from the tblDict text where `lintPropEditMsgId=0`: `$1` becomes the kind name
            // and `$2` the value, or '' when null. Example: "x $1 $2" with kind "Color" and value
            // "Red" gives "x Color Red".
            var sql = string.Format(@"INSERT INTO tblLog 
                            (
	                            lintNodeId,
	                            dteLog,
	                            liLogPersonId,
	                            lintLogKindId,
	                            txtLog,
	                            KindId
                            )
                            SELECT
	                            P.lintNodeId,
	                            GETUTCDATE(),
	                            @personId, 
	                            4, 	
	                            (SELECT REPLACE(
		                            (SELECT REPLACE(
			                            (SELECT txtText FROM tblDict WHERE lintPropEditMsgId=0),
			                            '$1',
			                            K.txtName)),
		                            '$2',
		                            CASE WHEN P.txtValue IS NULL THEN '' ELSE P.txtValue END)
	                            ),
	                            K.intKindId
                            FROM (vProperty AS P
	                            INNER JOIN tblKind AS K ON P.lintKindId=K.intKindId and P.ParentNodeId is null)

                            WHERE P.lintNodeId IN (
		                            SELECT intNodeId
		                            FROM tblNode n
		                            WHERE n.lintClassId IN (SELECT lintClassId FROM tblNode WHERE intNodeId=@objectId)
			                            and not exists (
			                            select 1 
			                            from tblNode n2 
				                            join tblNodeParent np on n2.intNodeId=np.lintParentNodeId and np.lintNodeId=n.intNodeId and n2.lintClassId={0}
			                            )
		
	                            )
	                            and P.lintKindId = @kindId", 4);
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, new { objectId, kindId, personId }, scope.Transaction);
            }      
        }

        public void Update(tblProperty dbModel)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Dapper.Contrib writes all mapped columns of `dbModel`, matching the row by its
                // key.
                scope.Connection.Update(dbModel, scope.Transaction);
            }          
        }

        public int Create(tblProperty dbModel)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Dapper.Contrib's `Insert` returns the new identity as a long. It is narrowed to
                // int for callers.
                return (int)scope.Connection.Insert(dbModel, scope.Transaction);
            }        
        }
    }
}
