/*
 * Declares document folders and their rights. It gets, creates or updates, and deletes folders and
 * folder rights, checks folder names, and checks whether a role or person is already assigned. It
 * also checks per person for reading, changing or deleting one folder, and for reading or changing
 * any folder.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM
{
    public interface IDocumentFolderService
    {
        DocumentFolder GetFolderById(int id);

        void UpdateOrCreateDocumentFolder(DocumentFolder documentFolder);

        /// <summary>
        /// Returns an int, while DeleteFolderRight returns nothing.
        /// </summary>
        int DeleteDocumentFolder(IEnumerable<int> ids);

        bool IsFolderNameAlreadyUsed(int id, string name);

        DocumentFolderRight GetFolderRightById(int id);

        void UpdateOrCreateFolderRight(DocumentFolderRight securityRight);

        void DeleteFolderRight(IEnumerable<int> ids);

        bool IsRoleOrPersonAlreadyAssigned(int folderRightId, int documentFolderId, int? roleId, int? personId);

        bool UserHasRight(int documentFolderId, int personId);

        bool UserHasRightToDelete(int documentFolderId, int personId);

        bool UserHasRightToChange(int documentFolderId, int personId);

        bool UserHasRightToReadAnyFolder(int personId);

        bool UserHasRightToChangeAnyFolder(int personId);
    }
}
