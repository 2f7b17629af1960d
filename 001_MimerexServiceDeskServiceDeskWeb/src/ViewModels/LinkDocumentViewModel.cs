/*
 * Carries the objects and optional license that a document is being linked to, together with the
 * add mode and the user's folder permission.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class LinkDocumentViewModel
    {
        public LinkDocumentViewModel() { }

        public LinkDocumentViewModel(IEnumerable<int> objectIds, int? licenseId, AddDocumentType addDocumentType)
        {
            ObjectIds = objectIds;
            LicenseId = licenseId;
            // The same ids as a JSON array string; for example ids 3 and 5 give "[3,5]".
            ObjectIdsJson = JsonConvert.SerializeObject(objectIds);
            // Checked once, when the model is built.
            AnyDocumentFolderChangePermission = AMDocumentsController.UserCanChangeAnyDocumentFolder();
            AddDocumentType = addDocumentType;
        }
        public IEnumerable<int> ObjectIds { get; set; }
        public string ObjectIdsJson { get; set; }
        public int DocumentId { get; set; }
        public int? LicenseId { get; set; }
        public bool AnyDocumentFolderChangePermission { get; set; }
        public AddDocumentType AddDocumentType { get; set; }
    }
}
