/*
 * Links licenses to an AM document. The caller sets Id, either directly or through the int
 * constructor, and Licenses, a comma-separated id list, then calls Execute with the repositories.
 * Execute builds a new document service each time and stores it in the private field.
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
    public class AMDocumentAddLicenseModel
    {
        private IAMDocumentService amDocumentService;

        public int Id { get; set; }

        public string Licenses { get; set; }

        public AMDocumentAddLicenseModel() { }

        public AMDocumentAddLicenseModel(int id)
        {
            Id = id;
        }

        internal void Execute(Mimerex.API.Common.Repository.IDocumentRepository documentRepository, Mimerex.API.AM.Repository.IObjectPropertyRepository objectPropertyRepository)
        {
            amDocumentService = new AMDocumentService(documentRepository, objectPropertyRepository);

            // When Licenses is null or empty, nothing is linked. A whitespace-only string still
            // passes this check.
            if (!string.IsNullOrEmpty(Licenses))
            {
                amDocumentService.LinkLicenses(Id, Licenses.ToIntList(','));
            }
        }
    }
}
