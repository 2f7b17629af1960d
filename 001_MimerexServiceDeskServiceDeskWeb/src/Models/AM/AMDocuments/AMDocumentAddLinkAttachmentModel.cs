/*
 * Attaches a URL to an AM document by inserting a new tDocument row through the given repository.
 * The caller sets Id and URL before calling Execute. When URL is null or empty, nothing is
 * written.
 */
using Mimerex.API.Common.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.API.Common.Repository;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments
{
    public class AMDocumentAddLinkAttachmentModel
    {
        public int Id { get; set; }

        public string URL { get; set; }

        public AMDocumentAddLinkAttachmentModel() { }

        public AMDocumentAddLinkAttachmentModel(int id)
        {
            Id = id;
        }

        internal void Execute(Mimerex.API.Common.Repository.IDocumentRepository documentRepository)
        {
            if (!string.IsNullOrEmpty(URL))
            {
                // The URL goes into both sDocument and Url, EmbededImage is set false, and
                // AMDocumentId ties the row to document Id.
                tDocument doc = new tDocument();
                doc.sDocument = URL;
                doc.AMDocumentId = Id;
                doc.Url = URL;
                doc.EmbededImage = false;
                documentRepository.Insert(doc);
            }
        }
    }
}
