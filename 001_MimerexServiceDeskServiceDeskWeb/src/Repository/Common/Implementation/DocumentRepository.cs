/*
 * Loads the documents whose named column equals a given id, each with attachmentSize set to the
 * byte length of its oDocument column.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using System;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation
{
    public class DocumentRepository: IDocumentRepository
    {
        public IEnumerable<tDocument> GetDocumentsByColumnName(string columnName, int columnId)
        {
            // The column name is spliced into the SQL, so it is bracketed with any ] doubled, as
            // SQL Server identifiers require. A null name becomes the identifier [].
            var quotedColumnName = "[" + (columnName ?? string.Empty).Replace("]", "]]") + "]";
            var query = $@"
					SELECT *, CAST(DATALENGTH([oDocument]) AS INT) AS attachmentSize FROM tDocument WHERE {quotedColumnName} = @columnId";

            using (ScopeInfo scopeInfo = ConnectionScope.Get())
            {
                return scopeInfo.Connection.Query<tDocument>(query, new { columnId }, transaction: scopeInfo.Transaction);
            }
        }
    }
}
