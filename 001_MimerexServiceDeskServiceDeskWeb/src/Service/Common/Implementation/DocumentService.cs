/*
 * Returns the documents linked to a record through the named column, keeping only those for which
 * HaveAccess returns true. The id is checked before the column name, so a call with both values
 * invalid reports the id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation
{
    public class DocumentService : IDocumentService
    {
        public IDocumentRepository documentRepository = new DocumentRepository();

        public IEnumerable<tDocument> GetDocumentsByColumnName(string columnName, int columnId)
        {
            if (columnId <= 0)
            {
                throw new ArgumentOutOfRangeException("Parameter columnId must be greater than 0");
            }
            if (string.IsNullOrEmpty(columnName))
            {
                throw new ArgumentException("Parameter columnName cannot be empty");
            }
            // Documents failing HaveAccess are dropped from the result rather than causing an
            // error.
            return documentRepository.GetDocumentsByColumnName(columnName, columnId).Where(x => x.HaveAccess());
        }
    }
}
