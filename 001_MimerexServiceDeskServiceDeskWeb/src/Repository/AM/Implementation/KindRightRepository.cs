/*
 * Stores access rights of kinds in KindRight. Each row pairs a kind with a role, an optional
 * class, and read and modify flags. Single rows go through Dapper.Contrib by key. Bulk removal
 * works either by kind or by a list of row ids, and a new kind receives two default rows. All
 * statements use the scope's connection and transaction.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Dapper.Contrib.Extensions;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    public class KindRightRepository : IKindRightRepository
    {
        public KindRight GetById(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Get<KindRight>(id, scope.Transaction);
            }
        }

        public void Create(KindRight dbModel)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.Connection.Insert(dbModel, scope.Transaction);
            }
        }

        public void Update(KindRight dbModel)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.Connection.Update(dbModel, scope.Transaction);
            }
        }

        public void DeleteAllRightsForKind(int kindId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string sql = "DELETE FROM KindRight WHERE KindId = @kindId";
                scope.Connection.Execute(sql, new { kindId }, scope.Transaction);
            }
        }

        /// <summary>
        /// Dapper expands the ids sequence into a SQL IN list.
        /// </summary>
        public void DeleteBulk(IEnumerable<int> ids)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string sql = "delete KindRight where id in @ids";
                scope.Connection.Execute(sql, new { ids }, scope.Transaction);
            }
        }

        /// <summary>
        /// Adds two rights with no class. The role whose RoleBehaviorId is 17 may read, and the
        /// role with RoleBehaviorId 18 may read and modify. If a subquery finds no role, RoleId is
        /// stored as NULL. If a subquery finds several roles, the insert fails.
        /// </summary>
        public void InsertDefaultValuesForNewKind(int kindId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                string sql = @"insert into KindRight(KindId,RoleId,ClassId,CanRead,CanModify) values (@kindId, (select iRoleId from tRole where RoleBehaviorId = 17), NULL, 1, NULL); 
                                           insert into KindRight(KindId,RoleId,ClassId,CanRead,CanModify) values (@kindId, (select iRoleId from tRole where RoleBehaviorId = 18), NULL, 1, 1)";
                scope.Connection.Execute(sql, new 
                { 
                    kindId, 
                    clearAdministratorRole = 17, 
                    finalAdministratorRole = 18
                }, scope.Transaction);
            }
        }
    }
}
