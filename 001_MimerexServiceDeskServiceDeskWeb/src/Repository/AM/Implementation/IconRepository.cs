/*
 * Stores and looks up icon rows in tblIcon. Dapper.Contrib handles Insert and Update by entity,
 * and hand-written Dapper SQL covers the lookups and deletion, each call inside its own
 * ConnectionScope with that scope's transaction.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using Dapper;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    public class IconRepository : IIconRepository
    {
        public int Create(tblIcon icon)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Contrib's Insert returns the generated key as a long, which is cast to int.
                return (int)scope.Connection.Insert(icon, scope.Transaction);
            }
        }

        public void Delete(IEnumerable<int> iconsIds)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Deletes only icons with a null uid that no tblKind or tblNode row references.
                // Other ids in the list are left in place without any error. Dapper expands
                // @iconsIds into an IN list.
                const string query = @"delete tblIcon where
                                                            intIconId in @iconsIds 
                                                        and uid is null 
                                                        and not exists(select * from tblKind where lintIconId = intIconId) 
                                                        and not exists(select * from tblNode where lintIconId = intIconId)";

                scope.Connection.Query<tblIcon>(query, new { iconsIds }, scope.Transaction);
            }
        }

        public tblIcon GetById(int iconId)
        {
            using (var scope = ConnectionScope.Get())
            {
                const string query = "select TOP 1 * from tblIcon where intIconId = @iconId";

                return scope.Connection.QueryFirstOrDefault<tblIcon>(query, new { iconId }, scope.Transaction);
            }
        }

        public IEnumerable<tblIcon> GetByIds(IEnumerable<int> iconsIds)
        {
            using (var scope = ConnectionScope.Get())
            {
                const string query = "select * from tblIcon where intIconId in @iconsIds";

                return scope.Connection.Query<tblIcon>(query, new { iconsIds }, scope.Transaction);
            }
        }

        public tblIcon GetByName(string name)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Several icons can share a description, and ordering by id descending returns the
                // one with the highest id.
                const string query = "select TOP 1 * from tblIcon where txtDesc = @name order by intIconId desc";

                return scope.Connection.QueryFirstOrDefault<tblIcon>(query, new { name }, scope.Transaction);
            }
        }

        public tblIcon GetSystemByUid(int iconUid)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Looks up by the uid column, which Delete treats as protected when it is set.
                const string query = "select TOP 1 * from tblIcon where [uid] = @iconUid";

                return scope.Connection.QueryFirstOrDefault<tblIcon>(query, new { iconUid }, scope.Transaction);
            }
        }

        public async Task<IEnumerable<SuggestIconModel>> SuggestIconAsync(string query, CancellationToken cancellationToken)
        {
            using (var scope = ConnectionScope.Get())
            {
                return await scope.Connection.QueryAsync<SuggestIconModel>(new CommandDefinition(
                    "SELECT intIconId as IconId, txtDesc as Name FROM tblIcon WHERE (@query IS NULL OR txtDesc LIKE '%' + @query + '%' COLLATE Latin1_General_CI_AI) order by txtDesc", new { query },
                    scope.Transaction, cancellationToken: cancellationToken));
            }
        }

        public void Update(tblIcon icon)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Contrib's Update writes every mapped column of the entity, matched by its key.
                scope.Connection.Update(icon, scope.Transaction);
            }
        }
    }
}
