/*
 * Loads every tDocument row whose caller-named column equals a given id, together with each
 * attachment's size in bytes.
 */
using Dapper;
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Implementation
{
    public class DocumentRepository : IDocumentRepository
    {
		public IEnumerable<tDocument> GetDocumentsByColumnName(string columnName, int columnId)
		{
			// The column name is spliced in as a bracketed identifier with each ] doubled, while
			// the id is sent as a parameter. DATALENGTH gives the byte count of oDocument as
			// attachmentSize.
			string getSql = string.Format(@"
					SELECT *, CAST(DATALENGTH([oDocument]) AS INT) AS attachmentSize FROM tDocument WHERE [{0}] = @columnId", columnName?.Replace("]", "]]"));
			using (var connection = ConnectionScope.Get())
			{
				return connection.Connection.Query<tDocument>(getSql, new { columnId = columnId }, connection.Transaction).AsList();
			}
		}
    }
}
