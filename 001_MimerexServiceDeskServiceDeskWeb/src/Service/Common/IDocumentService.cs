/*
 * Declares a query for tDocument records matched by a caller-named column and an id value for that
 * column.
 */
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common
{
    public interface IDocumentService
    {
        /// <summary>
        /// Gets document data by columnName
        /// </summary>
        IEnumerable<tDocument> GetDocumentsByColumnName(string columnName, int columnId);
    }
}
