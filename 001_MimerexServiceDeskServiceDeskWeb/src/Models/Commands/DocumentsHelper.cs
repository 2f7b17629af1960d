using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.API.Common.Model.Database;
using System.Dynamic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.API.Common.Services;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    /// <summary>
    /// State for the commands offered for a document.
    /// </summary>
    public class DocumentsHelper
    {
        public bool Selected { get; set; }
        public bool ChangePermissions { get; set; }
        public bool RemovePermissions { get; set; }
        public bool Removed { get; set; }
        public bool ShowNewButton { get; set; }
        public string Name { get; set; }
        public bool SelectedItem { get; set; }
        public int? Id { get; set; }

        public void LoadFromModel(AMDocumentDetailInfoModel model)
        {
            Name = model.Name;
            // Missing rights count as not granted.
            RemovePermissions = model.Rights.CanDelete ?? false;
            ChangePermissions = model.Rights.CanModify ?? false;
            Removed = model.Document.dteRemoved != null;
        }

        /// <summary>
        /// Needs Id to be set, because Id.Value throws when it is null.
        /// </summary>
        public void LoadFromDB()
        {
            IDocumentFolderService service = new DocumentFolderService();
            var document = ((IAMDocumentRepository)new AMDocumentRepository()).GetById(Id.Value);
            var name = document.IdNumber + " " + document.Name;
            // Names longer than 20 characters are cut to 20 and the localized dots are added.
            Name = name?.Length > 20 ? name.Substring(0, 20) + Localization.Dots : name;

            RemovePermissions = service.UserHasRightToDelete(document.DocumentFolderId, PersonPrincipal.CurrentPersonId);
            ChangePermissions = service.UserHasRightToChange(document.DocumentFolderId, PersonPrincipal.CurrentPersonId);
        }
    }
}
