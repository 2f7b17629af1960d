using System.Collections.Generic;
using Mimerex.API.Common.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.API.Common.Repository
{
    /// <summary>
    /// Stored files and links (table tDocument).
    /// </summary>
    public interface IDocumentRepository
    {
        /// <summary>Stores the file or link and returns its id.</summary>
        int Insert(IAttachment attachment, int? createdByPersonId = null);

        /// <summary>Stores the document and returns its id.</summary>
        int Insert(tDocument document);

        void Remove(IEnumerable<int> documentIds);

        /// <summary>The files and links of an AM document (tDocument.AMDocumentId).</summary>
        IEnumerable<tDocument> GetByAMDocumentId(int amDocumentId);
    }
}
