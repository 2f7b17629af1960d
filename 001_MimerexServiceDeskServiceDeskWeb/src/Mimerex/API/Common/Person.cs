using System.Collections.Generic;
using System.Linq;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.API.Common
{
    /// <summary>
    /// Persons (table tPerson) and their group memberships (tRolePerson). A person is a member of
    /// the roles he was added to and of every role those roles belong to (tRoleRole); the latter
    /// rows carry the role they came through in liRolePersonIncludedRoleId.
    /// </summary>
    public static class Person
    {
        public static tPerson GetById(int personId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tPerson>("SELECT * FROM tPerson WHERE iPersonId = @personId",
                    new { personId }, scope.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// The person that stands for unregistered requesters (bPersonGuest = 1); null when none.
        /// </summary>
        public static tPerson GetGuest()
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tPerson>("SELECT TOP 1 * FROM tPerson WHERE bPersonGuest = 1 ORDER BY iPersonId",
                    null, scope.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// Creates the person and returns his id.
        /// </summary>
        public static int Create(string name, string login, string email, string phone, string mobile, string azureAdObjectId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.ExecuteScalar<int>(@"
INSERT INTO tPerson (sPerson, sPersonLogin, sPersonEmail, sPersonPhone, sPersonMobile, AzureAdObjectId, dPersonCreated)
VALUES (@name, @login, @email, @phone, @mobile, @azureAdObjectId, GETUTCDATE());
SELECT CAST(SCOPE_IDENTITY() AS int);",
                    new { name, login, email, phone, mobile, azureAdObjectId }, scope.Transaction);
            }
        }

        /// <summary>
        /// Makes the person a member of the roles (and so of the roles they belong to); existing
        /// memberships stay as they are.
        /// </summary>
        public static void AddToGroup(int personId, IEnumerable<int> roleIds)
        {
            using (var scope = ConnectionScope.Get())
            {
                foreach (int roleId in roleIds.Distinct())
                {
                    AddMembership(scope, personId, roleId, null);
                    // The roles this role belongs to, level by level; a role met again is not
                    // followed twice, so cycles end.
                    var seen = new HashSet<int> { roleId };
                    var level = new List<int> { roleId };
                    while (level.Count > 0)
                    {
                        var parents = scope.Connection.Query<int>(
                            "SELECT liRoleRoleRoleId FROM tRoleRole WHERE liRoleRoleMemberRoleId IN @level",
                            new { level }, scope.Transaction).Where(seen.Add).ToList();
                        foreach (int parentId in parents)
                        {
                            AddMembership(scope, personId, parentId, roleId);
                        }
                        level = parents;
                    }
                }
            }
        }

        private static void AddMembership(ScopeInfo scope, int personId, int roleId, int? includedRoleId)
        {
            var args = new { personId, roleId, includedRoleId };
            bool exists = scope.Connection.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM tRolePerson WHERE liRolePersonPersonId = @personId AND liRolePersonRoleId = @roleId AND "
                + (includedRoleId.HasValue ? "liRolePersonIncludedRoleId = @includedRoleId" : "liRolePersonIncludedRoleId IS NULL"),
                args, scope.Transaction) > 0;
            if (!exists)
            {
                scope.Connection.Execute(
                    "INSERT INTO tRolePerson (liRolePersonRoleId, liRolePersonPersonId, liRolePersonIncludedRoleId) VALUES (@roleId, @personId, @includedRoleId)",
                    args, scope.Transaction);
            }
        }

        /// <summary>
        /// True when the person belongs to the role (see GetGroupMembership).
        /// </summary>
        public static bool IsMemberOfGroup(int personId, int groupId)
        {
            return GetGroupMembership(personId).Contains(groupId);
        }

        /// <summary>
        /// The ids of the roles the person belongs to; with includeEveryoneRoles also the roles that
        /// hold every person (bRoleEveryone).
        /// </summary>
        public static List<int> GetGroupMembership(int personId, bool includeEveryoneRoles = true)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>(@"
SELECT DISTINCT liRolePersonRoleId FROM tRolePerson WHERE liRolePersonPersonId = @personId" + (includeEveryoneRoles ? @"
UNION
SELECT iRoleId FROM tRole WHERE bRoleEveryone = 1" : ""),
                    new { personId }, scope.Transaction).ToList();
            }
        }
    }
}
