using System.Linq;
using Dapper;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.API.Common
{
    /// <summary>
    /// Roles (groups, table tRole): system roles by behaviour, membership of roles in roles
    /// (tRoleRole) and the removal of a role with its links.
    /// </summary>
    public static class Role
    {
        public static tRole GetById(int id)
        {
            return tRole.GetById(id);
        }

        /// <summary>
        /// The system role of the behaviour (the first one when there are several); null when the
        /// database has none.
        /// </summary>
        public static tRole GetSystemRole(RoleBehavior.BehaviorId behaviorId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tRole>(
                    "SELECT TOP 1 * FROM tRole WHERE RoleBehaviorId = @behaviorId ORDER BY iRoleId",
                    new { behaviorId = (int)behaviorId }, scope.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// True when the role is a direct member of a role of the given behaviour other than
        /// exceptRoleId (for example of a system role whose rights its members would get).
        /// </summary>
        public static bool IsMemberOfAnotherRole(int roleId, int? exceptRoleId, int roleBehaviorId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.ExecuteScalar<int>(@"
SELECT COUNT(*) FROM tRoleRole RR
JOIN tRole R ON R.iRoleId = RR.liRoleRoleRoleId
WHERE RR.liRoleRoleMemberRoleId = @roleId AND R.RoleBehaviorId = @roleBehaviorId" + (exceptRoleId.HasValue ? " AND R.iRoleId <> @exceptRoleId" : ""),
                    new { roleId, exceptRoleId, roleBehaviorId }, scope.Transaction) > 0;
            }
        }

        /// <summary>
        /// Removes the role with its memberships (its own and those it passed on to the persons of
        /// its member groups), its links to other roles and its section rights.
        /// </summary>
        public static void Delete(int roleId)
        {
            using (var scope = ConnectionScope.Get())
            {
                var args = new { roleId };
                scope.Connection.Execute("DELETE FROM tRolePerson WHERE liRolePersonRoleId = @roleId OR liRolePersonIncludedRoleId = @roleId", args, scope.Transaction);
                scope.Connection.Execute("DELETE FROM tRoleRole WHERE liRoleRoleRoleId = @roleId OR liRoleRoleMemberRoleId = @roleId", args, scope.Transaction);
                scope.Connection.Execute("DELETE FROM tHdSectionRights WHERE liHdSectionRightsRoleId = @roleId", args, scope.Transaction);
                scope.Connection.Execute("DELETE FROM tRole WHERE iRoleId = @roleId", args, scope.Transaction);
            }
        }
    }
}
