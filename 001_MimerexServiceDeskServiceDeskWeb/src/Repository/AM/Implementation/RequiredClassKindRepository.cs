/*
 * Maintains which classes must have a value for a kind, kept as KindId and ClassId rows in
 * RequiredClassKind, and reads that setting back. A MERGE clears or synchronizes the per-class
 * list. A check type is derived from that list together with tblKind.RequiredForAllClasses. The
 * affected classes can be listed, and a stored procedure recalculates the resulting value checks.
 * All calls run on the scope's connection and transaction.
 */
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.PropertyDefinitions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    public class RequiredClassKindRepository : IRequiredClassKindRepository
    {
        public void DeleteMandatoryClasses(int kindId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string sql = "delete RequiredClassKind where KindId = @kindId";
                scope.Connection.Execute(sql, new { kindId }, scope.Transaction);
            }
        }

        /// <summary>
        /// Makes the kind's rows match classIds: missing pairs are inserted, and rows of this kind
        /// whose class is not listed are deleted. For example, existing {1, 2} with classIds {2, 3}
        /// inserts 3 and deletes 1. Ids absent from tblClass are not inserted. The KindId condition
        /// leaves rows of other kinds untouched.
        /// </summary>
        public void UpdateMandatoryClasses(IEnumerable<int> classIds, int kindId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string sql = @"
                    MERGE RequiredClassKind AS target  
USING (SELECT @kindId, intClassId FROM tblClass WHERE intClassId in @classIds) AS source (intKindId, intClassId)  
ON (target.KindId = source.intKindId and target.ClassId = source.intClassId)  
WHEN NOT MATCHED BY TARGET THEN  
	INSERT (KindId, ClassId)  
	VALUES (source.intKindId, source.intClassId)
WHEN NOT MATCHED BY SOURCE AND target.ClassId not in @classIds AND target.KindId = @kindId THEN
	DELETE;
                    ";
                scope.Connection.Execute(sql, new { classIds, kindId }, scope.Transaction);
            }
        }
        /// <summary>
        /// Yields 1 when the kind is required for all classes, 2 when it has at least one
        /// RequiredClassKind row, and otherwise 0, mapped to KindValueCheckType. An unknown kind
        /// gives the default. Top 1 is consistent, because every joined row of one kind gives the
        /// same case.
        /// </summary>
        public KindValueCheckType GetKindValueCheckSettings(int kindId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<KindValueCheckType>(@"select top 1
                	case when k.RequiredForAllClasses = 1 then 1
		                when ck.ClassId is not null then 2
		                else 0 end as [Required]
                    from tblKind k
                    left join RequiredClassKind ck on ck.KindId = k.intKindId
                    where k.intKindId = @kindId", new { kindId }, scope.Transaction);
            }
        }
        /// <summary>
        /// Starts from parentless nodes of class 3 and takes their child objects that have a
        /// property of this kind. It returns each object's class with its dictionary text and icon.
        /// Only classes where the kind is required, either per class or for all classes, pass the
        /// outer filter. Distinct also covers the icon, so one class can appear once per icon.
        /// </summary>
        public IEnumerable<ObjectKindListItem> GetKindValueCheckRequiredObjects(int kindId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {

                return scope.Connection.Query<ObjectKindListItem>(@"select * from (
	select distinct
		dc.lintClassId id,
		dc.txtText Name,
		o.lintIconId IconId,
		cast(case when rck.ClassId is null and k.RequiredForAllClasses = 0 then 0 else 1 end as bit) as [Required]
	from tblNode p
	join tblNodeParent np on np.lintParentNodeId = p.intNodeId
	join tblNode o on o.intNodeId = np.lintNodeId
	join tblDict dc on dc.lintClassId = o.lintClassId
	join tblProperty prop on prop.lintNodeId = o.intNodeId
	join tblKind k on k.intKindId = prop.lintKindId
	left join RequiredClassKind rck on rck.ClassId = o.lintClassId and rck.KindId = prop.lintKindId
	WHERE p.lintParentId is null and p.lintClassId = 3 and prop.lintKindId = @kindId
	) result  where result.Required = 1", new { kindId }, scope.Transaction, buffered: true);
            }
        }

        /// <summary>
        /// Runs spRequiredPropertyValuesCheck, passing nodeIds as a single string along with a flag
        /// that asks for all values to be recalculated.
        /// </summary>
        public void RecalcRequiredPropertyValueCheck(string nodeIds, bool all)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                DynamicParameters parameters = new DynamicParameters();
                parameters.Add("@nodeIds", nodeIds);
                parameters.Add("@recalculateAll", all);

                scope.Connection.Execute("spRequiredPropertyValuesCheck", parameters, scope.Transaction, commandType: System.Data.CommandType.StoredProcedure);
            }
        }
    }
}
