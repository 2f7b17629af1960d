/*
 * Returns the documents linked to a record identified by a column name and id, after checking both
 * arguments, and keeps only those for which HaveAccess returns true.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Implementation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Implementation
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

            if (String.IsNullOrEmpty(columnName))
            {
                throw new ArgumentException("Parameter columnName cannot be empty");
            }
            // Where is deferred, so HaveAccess runs for each document only when the caller
            // enumerates the result, and runs again on every further enumeration.
            return documentRepository.GetDocumentsByColumnName(columnName, columnId).Where(x => x.HaveAccess());
        }
    }

}
