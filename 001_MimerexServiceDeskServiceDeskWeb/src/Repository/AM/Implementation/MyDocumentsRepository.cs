/*
 * Reads two values for a user's document view: a localized heading text, and a count of the
 * documents tied to the user.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    public class MyDocumentsRepository : IMyDocumentsRepository
    {
        /// <summary>
        /// Returns null when no localized text exists for the locale. If there are several rows,
        /// only the first is used.
        /// </summary>
        public string GetLocalizedHeading(int localeId)
        {
            string sql = "SELECT LocalizedStringValue FROM vPropertyLoc WHERE sProperty='AM.MyDocumentsWorkflowText' AND LocaleId=@localeId";

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<string>(sql, new { localeId }, scope.Transaction, buffered: true).FirstOrDefault();
            }
        }

        /// <summary>
        /// Counts non-removed documents with lintDocumentKindId 2 where the user node is either
        /// source or destination. count(*) always returns one row, so the result is 0 rather than
        /// missing when nothing matches.
        /// </summary>
        public int GetUserProtocolsCount(int userNodeId)
        {
            string sql = @"select count(*) cnt from wDocument
                            join tDocument D on D.AMDocumentId = id
                            where dteRemoved is null and lintDocumentKindId = 2 and (lintDestNodeId = @userNodeId or lintSrcNodeId = @userNodeId)";
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>(sql, new { userNodeId }, scope.Transaction, buffered: true).FirstOrDefault();
            }
        }
    }
}
