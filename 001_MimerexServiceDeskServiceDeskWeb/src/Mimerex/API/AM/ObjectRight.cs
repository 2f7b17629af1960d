using System.Collections.Generic;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.API.AM.Model.ObjectRight;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.API.AM
{
    /// <summary>
    /// Rights of persons and roles on objects (tblUserNodeRight). A right set on an object holds
    /// for its whole subtree (tblNodeParent), for all classes or for one class (lintClassId).
    /// </summary>
    public static class ObjectRight
    {
        /// <summary>
        /// Object rights are in force when the AM settings turn them on (tblSystemSetting.bolNode_Rights);
        /// until then every person has every right on every object.
        /// </summary>
        public static bool Enabled()
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.ExecuteScalar<int>("select isnull(max(bolNode_Rights), 0) from tblSystemSetting", transaction: scope.Transaction) > 0;
            }
        }

        /// <summary>
        /// True when the person, directly or through a role, has every column the right needs on
        /// the object or on one of its ancestors.
        /// </summary>
        public static bool CheckForUser(int personId, int objectId, Right right)
        {
            if (!Enabled())
            {
                return true;
            }

            var columns = new List<string>();
            if ((right & (Right.Read | Right.ReadOnly)) != 0) columns.Add("r.bolRead = 1");
            if ((right & (Right.Edit | Right.Modify | Right.ChangeProperty | Right.WriteGeneralInfoObject)) != 0) columns.Add("r.bolWrite = 1");
            if ((right & Right.Move) != 0) columns.Add("r.bolMove = 1");
            if ((right & Right.Delete) != 0) columns.Add("r.bolDelete = 1");
            if ((right & (Right.CreateObject | Right.Paste)) != 0) columns.Add("r.CreateObj = 1");

            string sql = @"select count(*) from tblUserNodeRight r
join tblNode n on n.intNodeId = @objectId
where (r.liPersonId = @personId or r.liRoleId in (select liRolePersonRoleId from tRolePerson where liRolePersonPersonId = @personId))
and (r.lintNodeId = @objectId or r.lintNodeId in (select lintParentNodeId from tblNodeParent where lintNodeId = @objectId))
and (isnull(r.lintClassId, 0) = 0 or r.lintClassId = n.lintClassId)"
                + (columns.Count > 0 ? " and " + string.Join(" and ", columns) : "");

            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.ExecuteScalar<int>(sql, new { personId, objectId }, scope.Transaction) > 0;
            }
        }

        /// <param name="personId">The person who adds the right.</param>
        public static int Add(tblUserNodeRight right, int personId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return (int)scope.Connection.Insert(right, scope.Transaction);
            }
        }

        /// <param name="personId">The person who changes the right.</param>
        public static void Update(tblUserNodeRight right, int personId)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Update(right, scope.Transaction);
            }
        }

        /// <param name="personId">The person who removes the right.</param>
        public static void Delete(int id, int personId)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute("delete from tblUserNodeRight where intUserNodeRightId = @id", new { id }, scope.Transaction);
            }
        }
    }
}
