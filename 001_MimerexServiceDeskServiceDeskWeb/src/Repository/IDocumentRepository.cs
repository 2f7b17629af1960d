/*
 * Fetches documents matched by a caller-named column and an id value, so a single query serves any
 * such column.
 */
using System.Collections.Generic;
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.API.Common.Model.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository
{
    public interface IDocumentRepository
    {
        IEnumerable<tDocument> GetDocumentsByColumnName(string columnName, int columnId);
    }
}
