/*
 * Links objects to an AM document. Id comes from the int constructor or its setter, and Objects
 * holds a comma-separated list of ids. Execute creates a document service from the two
 * repositories, keeps it in the private field and passes it the parsed ids.
 */
using Mimerex.API.Common.Exceptions;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.Common.Repository;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments
{
    public class AMDocumentAddObjectModel
    {
        private IAMDocumentService amDocumentService;

        public int Id { get; set; }

        public string Objects { get; set; }

        public AMDocumentAddObjectModel() { }

        public AMDocumentAddObjectModel(int id)
        {
            Id = id;
        }

        internal void Execute(Mimerex.API.Common.Repository.IDocumentRepository documentRepository, Mimerex.API.AM.Repository.IObjectPropertyRepository objectPropertyRepository)
        {
            amDocumentService = new AMDocumentService(documentRepository, objectPropertyRepository);

            // When Objects is null or empty, nothing is linked, although the service has already
            // been constructed.
            if (!string.IsNullOrEmpty(Objects))
            {
                amDocumentService.LinkObjects(Id, Objects.ToIntList(','));
            }
        }
    }
}
