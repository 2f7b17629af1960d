/*
 * Inserts document, atom and asset entities through Dapper.Contrib and links an atom to nodes
 * given as a comma-separated id string. Each call runs on the current ConnectionScope's connection
 * and transaction.
 */
using System;
using System.Globalization;
using System.Linq;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Implementation
{
    public class DocumentAmRepository : IDocumentAmRepository
    {
        /// <summary>
        /// Contrib's Insert returns the new identity as a long, which is cast to int here.
        /// </summary>
        public int Insert(tblDocument document)
        {
            using (var scope = ConnectionScope.Get())
                return (int)scope.Connection.Insert(document, scope.Transaction);
        }

        public int InsertAtom(Atom atom)
        {
            using (var scope = ConnectionScope.Get())
                return (int)scope.Connection.Insert(atom, scope.Transaction);
        }

        public int InsertAsset(Asset asset)
        {
            using (var scope = ConnectionScope.Get())
                return (int)scope.Connection.Insert(asset, scope.Transaction);
        }

        /// <summary>
        /// For example, "3, 7,,9" becomes [3, 7, 9]: empty entries are dropped and each id is
        /// trimmed. Any entry that is not an integer makes int.Parse throw before any SQL runs.
        /// </summary>
        public void LinkDocumentToObjects(string objectIds, int atomId)
        {
            var ids = objectIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => int.Parse(id.Trim(), CultureInfo.InvariantCulture))
                .ToList();

            // Dapper expands "in @ids" into one parameter per id. Ids with no tblNode row get no
            // link.
            const string sql = @"insert tblNodeAtom (lintNodeId,lintAtomId)
select
    n.intNodeId,
    @atomId
from tblNode n
where n.intNodeId in @ids";

            using (var scope = ConnectionScope.Get())
                scope.Connection.Execute(sql, new { atomId, ids }, scope.Transaction);
        }
    }
}
