/*
 * Links a set of attachments to an existing AM document through a document service built over the
 * two supplied repositories. The service is created on every call, but it is only given the
 * document id and attachments when the sequence holds at least one item.
 */
using Mimerex.API.Common.Exceptions;
using Mimerex.API.Common.Model;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.Common.Repository;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments
{
    public class AMDocumentAddFileAttachmentModel
    {
        public AMDocumentAddFileAttachmentModel() { }

        public static void Execute(int id, IEnumerable<IAttachment> attachments,
            Mimerex.API.Common.Repository.IDocumentRepository documentRepository, Mimerex.API.AM.Repository.IObjectPropertyRepository objectPropertyRepository)
        {
            IAMDocumentService amDocumentService = new AMDocumentService(documentRepository, objectPropertyRepository);
            // A null attachments sequence throws from Any before the service is reached.
            if (attachments.Any())
            {
                amDocumentService.AddFilesToDocument(id, attachments);
            }
        }
    }
}
