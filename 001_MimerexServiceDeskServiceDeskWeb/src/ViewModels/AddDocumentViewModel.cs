/*
 * Carries the object ids a document is added to, both as a list and as JSON, plus whether the
 * current user may change any document folder.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM.AMDocumentsController;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class AddDocumentViewModel
    {
        public IEnumerable<int> ObjectIds { get; set; }

        public string ObjectIdsJson { get; set; }

        public int DocumentId { get; set; }

        public bool AnyDocumentFolderChangePermission { get; set; }

        public AddDocumentViewModel()
        {
        }

        public AddDocumentViewModel(IEnumerable<int> objectIds)
        {
            ObjectIds = objectIds;
            // For ids 3 and 7 this gives "[3,7]".
            ObjectIdsJson = JsonConvert.SerializeObject(objectIds);
            AnyDocumentFolderChangePermission = UserCanChangeAnyDocumentFolder();
        }
    }
}
