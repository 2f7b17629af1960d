/*
 * Stores and looks up tblIcon rows by id, a list of ids, description or uid, and deletes icons
 * only when nothing refers to them. Each method runs one statement on the current
 * ConnectionScope's connection and transaction.
 */
using System.Collections.Generic;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Implementation
{
    public class IconRepository : IIconRepository
    {
        public void Create(tblIcon icon)
        {
            using (var scope = ConnectionScope.Get())
                scope.Connection.Insert(icon, scope.Transaction);
        }

        /// <summary>
        /// Ids that are missing, have a uid, or are still referenced by tblKind or tblNode are left
        /// in place with no error. The caller cannot tell from this method which icons were
        /// actually removed.
        /// </summary>
        public void Delete(IEnumerable<int> iconsIds)
        {
            const string sql = @"delete tblIcon where
                                                            intIconId in @iconsIds 
                                                        and uid is null 
                                                        and not exists(select * from tblKind where lintIconId = intIconId) 
                                                        and not exists(select * from tblNode where lintIconId = intIconId)";

            using (var scope = ConnectionScope.Get())
                scope.Connection.Query<tblIcon>(sql, new
                    {
                        iconsIds
                    }, scope.Transaction);
        }

        /// <summary>
        /// Returns null when no icon has that id.
        /// </summary>
        public tblIcon GetById(int iconId)
        {
            const string sql = "select TOP 1 * from tblIcon where intIconId = @iconId";

            using (var scope = ConnectionScope.Get())
                return scope.Connection.QueryFirstOrDefault<tblIcon>(sql, new { iconId }, scope.Transaction);
        }

        public IEnumerable<tblIcon> GetByIds (IEnumerable<int> iconsIds)
        {
            const string sql = "select * from tblIcon where intIconId in @iconsIds";

            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<tblIcon>(sql, new { iconsIds }, scope.Transaction);
        }

        /// <summary>
        /// When several icons share a description, the one with the highest intIconId is returned.
        /// Otherwise the result is null if none matches.
        /// </summary>
        public tblIcon GetByName(string name)
        {
            const string sql = "select TOP 1 * from tblIcon where txtDesc = @name order by intIconId desc";

            using (var scope = ConnectionScope.Get())
                return scope.Connection.QueryFirstOrDefault<tblIcon>(sql, new { name }, scope.Transaction);
        }

        /// <summary>
        /// Looks up by [uid], the same column Delete uses to protect rows from removal. Returns
        /// null when no icon has that uid.
        /// </summary>
        public tblIcon GetSystemByUid(int iconUid)
        {
            const string sql = "select TOP 1 * from tblIcon where [uid] = @iconUid";

            using (var scope = ConnectionScope.Get())
                return scope.Connection.QueryFirstOrDefault<tblIcon>(sql, new { iconUid }, scope.Transaction);
        }

        /// <summary>
        /// Contrib matches the row by the entity's key property and writes all its other mapped
        /// columns.
        /// </summary>
        public void Update(tblIcon icon)
        {
            using (var scope = ConnectionScope.Get())
                scope.Connection.Update(icon, scope.Transaction);
        }
    }
}
