using System.Collections.Generic;
using Dapper;
using Mimerex.API.AM.Model;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.API.AM
{
    /// <summary>
    /// Users provisioned from a directory (Azure AD): each gets a user object in the tree.
    /// </summary>
    public static class Scim
    {
        /// <summary>Class of the user objects (tblNode.lintClassId of users).</summary>
        private const int UserClassId = 7;

        /// <summary>
        /// Creates the user object under the site, named by the login and keyed by the directory
        /// object id, with its properties given by kind code and by kind id. Returns its id.
        /// </summary>
        public static int CreateUser(string login, string directoryObjectId, Dictionary<tblKind.KindCode, string> propertiesByCode, Dictionary<int, string> propertiesByKindId)
        {
            int? siteId = Object.GetSpecialObject(ObjectClass.Code.Site)?.intNodeId;
            using (var scope = ConnectionScope.Get())
            {
                int nodeId = Object.Insert(scope, UserClassId, login, siteId, directoryObjectId);

                var values = new Dictionary<int, string>(propertiesByKindId);
                foreach (var pair in propertiesByCode)
                {
                    int? kindId = scope.Connection.QueryFirstOrDefault<int?>("select intKindId from tblKind where intKindCode = @code", new { code = (int)pair.Key }, scope.Transaction);
                    if (kindId.HasValue)
                    {
                        values[kindId.Value] = pair.Value;
                    }
                }
                foreach (var pair in values)
                {
                    if (!string.IsNullOrEmpty(pair.Value))
                    {
                        scope.Connection.Execute("insert into tblProperty (lintNodeId, lintKindId, txtValue, bolInheritable) values (@nodeId, @kindId, @value, 0)",
                            new { nodeId, kindId = pair.Key, value = pair.Value }, scope.Transaction);
                    }
                }
                return nodeId;
            }
        }
    }
}
