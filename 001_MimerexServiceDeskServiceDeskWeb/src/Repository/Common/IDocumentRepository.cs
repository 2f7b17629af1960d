/*
 * Declares a retrieval of tDocument records, keyed by a column name paired with an id for that
 * column.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common
{
    public interface IDocumentRepository
    {
        IEnumerable<tDocument> GetDocumentsByColumnName(string columnName, int columnId);
    }
}
