/*
 * Serves the admin pages for document folders and their access rights. It maps view models to
 * database entities with AutoMapper and passes them to a document folder service, and it maps
 * loaded entities back for editing. Each instance builds its own mapper and service, and every
 * method shares them. For rights, the form uses one MemberId plus an IsPerson flag, while the
 * stored row keeps separate PersonId and RoleId fields.
 */
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.AutoMapperConfig;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using AutoMapper;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.DocumentFolders
{
    /// <summary>
    /// Derives from DocumentFolder, but no method here reads or writes the inherited members. All
    /// work goes through arguments and service results.
    /// </summary>
    public class DocumentFolderModel : DocumentFolder
    {
        private IMapper mapper = Configuration.CreateMapper();
        private IDocumentFolderService documentFolderService = new DocumentFolderService();

        public EditDocumentFolderViewModel ToEditDocumentFolderViewModel(int id)
        {
            var dbModel = documentFolderService.GetFolderById(id);

            return mapper.Map<EditDocumentFolderViewModel>(dbModel);
        }

        public string GetDocumentFolderNameById(int id)
        {
            var folder = documentFolderService.GetFolderById(id);

            // If GetFolderById returns null, this line throws a NullReferenceException.
            return folder.Name;
        }

        public void CreateOrUpdateDocumentFolder(EditDocumentFolderViewModel model)
        {
            DocumentFolder dbModel = mapper.Map<DocumentFolder>(model);
            documentFolderService.UpdateOrCreateDocumentFolder(dbModel);
        }

        public int DeleteDocumentFolder(IEnumerable<int> ids)
        {
            return documentFolderService.DeleteDocumentFolder(ids);
        }

        public bool IsNameAlreadyUsed(int id, string name)
        {
            return documentFolderService.IsFolderNameAlreadyUsed(id, name);
        }

        public EditDocumentFolderRightViewModel ToEditDocumentFolderRightViewModel(int id)
        {
            var dbModel = documentFolderService.GetFolderRightById(id);
            var viewModel = mapper.Map<EditDocumentFolderRightViewModel>(dbModel);
            // Looks the folder up a second time only to put its name on the form.
            viewModel.FolderName = documentFolderService.GetFolderById(viewModel.DocumentFolderId).Name;
            viewModel.IsPerson = viewModel.PersonId != null;
            // MemberId takes PersonId when it is set, otherwise RoleId, and if both are null the
            // cast of RoleId throws InvalidOperationException. Example: PersonId null and RoleId 4
            // give IsPerson false and MemberId 4.
            viewModel.MemberId = viewModel.PersonId != null ? (int)viewModel.PersonId : (int)viewModel.RoleId;

            return viewModel;
        }

        public EditDocumentFolderRightViewModel TransformMemberId(EditDocumentFolderRightViewModel model)
        {
            // Reverses the split above and changes the passed model in place. IsPerson true with
            // MemberId 7 gives PersonId 7 and RoleId null, and IsPerson false puts 7 in RoleId and
            // clears PersonId.
            model.PersonId = model.IsPerson == true ? model.MemberId : (int?)null;
            model.RoleId = model.IsPerson == false ? model.MemberId : (int?)null;

            return model;
        }

        public void CreateOrUpdateFolderRight(EditDocumentFolderRightViewModel model)
        {
            // Runs before mapping, so the mapped entity already has the PersonId and RoleId
            // derived from MemberId.
            model = TransformMemberId(model);

            DocumentFolderRight dbModel = TransformFolderRights(mapper.Map<DocumentFolderRight>(model));
            documentFolderService.UpdateOrCreateFolderRight(dbModel);
        }

        public void DeleteFolderRight(IEnumerable<int> ids)
        {
            documentFolderService.DeleteFolderRight(ids);
        }

        public bool IsRoleOrPersonAlreadyAssigned(int folderRightId, int documentFolderId, int? roleId, int? personId)
        {
            return documentFolderService.IsRoleOrPersonAlreadyAssigned(folderRightId, documentFolderId, roleId, personId);
        }

        private DocumentFolderRight TransformFolderRights(DocumentFolderRight folderRight)
        {
            // Keeps true and null but turns false into null, so a saved right never holds false.
            // Example: CanRead true, CanModify false, CanDelete null become true, null, null.
            folderRight.CanRead = folderRight.CanRead == false ? (bool?)null : folderRight.CanRead;
            folderRight.CanModify = folderRight.CanModify == false ? (bool?)null : folderRight.CanModify;
            folderRight.CanDelete = folderRight.CanDelete == false ? (bool?)null : folderRight.CanDelete;
            return folderRight;
        }
    }
}
