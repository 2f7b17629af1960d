/*
 * Handles data access for property kinds in tblKind and their related rows. It covers lookups,
 * usage and security listings, value lists, data types, and create, update and delete. It also
 * provides the name and order checks used when validating a kind. Each method takes a scope from
 * ConnectionScope, runs one statement on its connection and transaction, and disposes the scope.
 * Lists are buffered so they are read before that disposal. The existence checks select a constant
 * 1 and let QueryFirstOrDefault<bool> turn a missing row into false.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.PropertyDefinitions;
using Dapper;
using Dapper.Contrib.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    public class KindRepository : IKindRepository
    {
        /// <summary>
        /// The inner join to KindDataType means a kind with no matching data type row returns null,
        /// just like an unknown id. IsSystem is computed and is true whenever intKindCode holds a
        /// value.
        /// </summary>
        public tblKind GetById(int kindId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string sql = $@"SELECT 
	            K.*,
	            DataTypeName as DataType, 
	            IsSystem = cast((case when intKindCode is not null then 1 else 0 end) as bit)
            FROM tblKind K
	            JOIN KindDataType KDT ON KDT.KindDataTypeId=K.KindDataTypeId
	            where K.intKindId = @kindId";
                return scope.Connection.QueryFirstOrDefault<tblKind>(sql, new { kindId }, scope.Transaction);
            }
        }

        /// <summary>
        /// Lists template nodes that carry a property of this kind, returning the node id, name and
        /// icon id of each.
        /// </summary>
        public IEnumerable<ObjectKindListItem> GetKindUsage(int kindId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<ObjectKindListItem>(
                    @"select 
                N.intNodeId id, N.txtName Name, N.lintIconId IconId
			from tblProperty P
			join tblNode N on P.lintNodeId = N.intNodeId
			where 
				P.lintKindId = @kindId and
				N.IsTemplate = 1", new { kindId }, scope.Transaction, buffered: true);
            }
        }
        
        /// <summary>
        /// The left join keeps a right whose RoleId matches no role; RoleName is then null.
        /// </summary>
        public IEnumerable<ObjectKindSecurityListItem> GetKindSecurity(int kindId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<ObjectKindSecurityListItem>(@"
                    select CanModify, CanRead, R.sRole RoleName from KindRight KR
                    left join tRole R on KR.RoleId = R.iRoleId
                    where KR.KindId = @kindId", new { kindId }, scope.Transaction, buffered: true);
            }
        }

        /// <summary>
        /// Only txtValue is selected, so the other members of each returned tblKindValue keep their
        /// default values.
        /// </summary>
        public IEnumerable<tblKindValue> GetValueListValues(int kindId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string sql = @"
                    select txtValue from tblKindValue where lintKindId = @kindId";
                return scope.Connection.Query<tblKindValue>(sql, new { kindId }, scope.Transaction, buffered: true);
            }
        }

        public IEnumerable<KindDataType> GetKindDataTypes()
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<KindDataType>(@"select * from KindDataType", null, scope.Transaction, buffered: true);
            }
        }

        /// <summary>
        /// Dapper.Contrib writes the model using the table and key mapping declared on tblKind.
        /// </summary>
        public void Create(tblKind dbModel)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.Connection.Insert(dbModel, scope.Transaction);
            }
        }

        public void Update(tblKind dbModel)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.Connection.Update(dbModel, scope.Transaction);
            }
        }

        public void Delete(int kindId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string sql = $"delete tblKind WHERE intKindId = @kindId";
                scope.Connection.Execute(sql, new { kindId }, scope.Transaction);
            }
        }

        /// <summary>
        /// Sets the RequiredForAllClasses flag, which GetKindValueCheckSettings reads as the case
        /// where the kind is required for all classes.
        /// </summary>
        public void UpdateRequiredValueType(int kindId, bool allRequired)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string sql = $"UPDATE tblKind SET RequiredForAllClasses = @allRequired WHERE intKindId = @kindId";
                scope.Connection.Execute(sql, new { kindId, allRequired }, scope.Transaction);
            }
        }

        /// <summary>
        /// Uses the same matching rule as company suggestion. A null or empty sample returns all
        /// kinds; otherwise it does a case- and accent-insensitive substring match, ordered by
        /// name. Each row also carries Flags.
        /// </summary>
        public IEnumerable<object> SuggestPropertyKinds(string sample)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string sql = $@"
                SELECT * FROM (SELECT intKindId id, txtName Name, intFlags Flags FROM tblKind) AS T
                where (Name LIKE N'%' + @sample + N'%' COLLATE Latin1_General_CI_AI OR @sample IS NULL OR @sample = '')  ORDER BY Name";
                return scope.Connection.Query(sql, new { sample }, scope.Transaction, buffered: true);
            }
        }

        /// <summary>
        /// Only txtName is lowered in SQL, so a match is found only when name is passed in lower
        /// case. The kind itself is excluded, so keeping a kind's current name does not count as a
        /// conflict.
        /// </summary>
        public bool NameAlreadyExist(int kindId, string name)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var sql = $@"
                    SELECT top 1 1 AS Cnt FROM tblKind AS K WHERE LOWER(txtName)=@name AND intKindId!=@kindId";
                return scope.Connection.QueryFirstOrDefault<bool>(sql, new { name, kindId }, scope.Transaction);
            }
        }

        /// <summary>
        /// A null order never equals intOrder in SQL, so a null order always yields false.
        /// </summary>
        public bool KindWithThisOrderAlreadyExist(int kindId, int? order)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var sql = $@"
                    SELECT top 1 1 AS Cnt FROM tblKind AS K WHERE intOrder=@order AND intKindId!=@kindId";
                return scope.Connection.QueryFirstOrDefault<bool>(sql, new { order, kindId }, scope.Transaction);
            }
        }

        /// <summary>
        /// Shifts every kind at or after orderFrom up by one to free that slot. For example, orders
        /// 1, 2, 3 with orderFrom 2 become 1, 3, 4. A null orderFrom matches no rows.
        /// </summary>
        public void UpdateOrderFromOrderUp(int? orderFrom)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var sql = $@"
                    UPDATE tblKind SET intOrder = intOrder + 1 WHERE intOrder >= @orderFrom";
                scope.Connection.Execute(sql, new { orderFrom }, scope.Transaction);
            }
        }

        /// <summary>
        /// The name comes from the database function dbo.fnGetBackupKindName. The result is null
        /// when the function returns no value.
        /// </summary>
        public string GetBackUpName(int kindId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string sql = $"SELECT dbo.fnGetBackupKindName(@kindId) AS BackupKindName";
                return scope.Connection.QueryFirstOrDefault<string>(sql, new { kindId }, scope.Transaction);
            }
        }

        /// <summary>
        /// Returns true when any kind refers to this one through lintValueKindId.
        /// </summary>
        public bool IsUsedAsValueListInAnotherKind(int kindId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string sql = $"select top 1 1 from tblKind where lintValueKindId = @kindId";
                return scope.Connection.QueryFirstOrDefault<bool>(sql, new { kindId }, scope.Transaction);
            }
        }

        /// <summary>
        /// Checks only RequiredClassKind for the object's class; RequiredForAllClasses is not read
        /// here.
        /// </summary>
        public bool IsMandatoryOnObject(int kindId, int objectId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string sql = $@"select top 1 1 from RequiredClassKind rck
	                                                                join tblNode n on n.lintClassId = rck.ClassId
	                                                                where n.intNodeId = @objectId and rck.KindId = @kindId";
                return scope.Connection.QueryFirstOrDefault<bool>(sql, new { kindId, objectId }, scope.Transaction);
            }
        }
    }
}
