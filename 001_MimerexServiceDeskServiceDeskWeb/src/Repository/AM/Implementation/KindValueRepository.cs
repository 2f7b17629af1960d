/*
 * Manages the value list of a kind in tblKindValue. It can clear all values of a kind, read them,
 * or add one value at a time. Each call runs on the connection and transaction of a scope from
 * ConnectionScope.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Dapper.Contrib.Extensions;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    public class KindValueRepository : IKindValueRepository
    {
        /// <summary>
        /// Removes the whole value list, so a list can be replaced by calling this and then
        /// InsertValue for each new value.
        /// </summary>
        public void DeleteValues(int kindId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string sql = "delete from tblKindValue where lintKindId = @kindId";
                scope.Connection.Execute(sql, new { kindId }, scope.Transaction);
            }
        }

        /// <summary>
        /// Unlike KindRepository.GetValueListValues, this selects every column, so the returned
        /// values are fully populated.
        /// </summary>
        public IEnumerable<tblKindValue> GetValueListValues(int kindId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string sql = @"
                    select * from tblKindValue where lintKindId = @kindId";
                return scope.Connection.Query<tblKindValue>(sql, new { kindId }, scope.Transaction,buffered:true);
            }
        }

        public void InsertValue(tblKindValue value)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // This call passes the scope's transaction, like the other calls in this class.
                scope.Connection.Insert(value, scope.Transaction);
            }
        }
    }
}
