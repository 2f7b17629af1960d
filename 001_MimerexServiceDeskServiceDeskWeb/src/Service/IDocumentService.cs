/*
 * Declares one query that returns tDocument records for a column name, passed as a string, and an
 * integer column id.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service
{
    public interface IDocumentService
    {
        IEnumerable<tDocument> GetDocumentsByColumnName(string columnName, int columnId);
    }
}
