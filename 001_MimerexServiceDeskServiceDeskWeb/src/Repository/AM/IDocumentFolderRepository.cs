/*
 * Declares data access for document folders and their rights. It covers create, read, update and
 * delete for DocumentFolder and DocumentFolderRight by int id, plus checks on folder names and
 * folder use. Its existence checks for a role or person right take the right's own id and the
 * folder id. It also looks up role and person names and checks per person for access, delete and
 * change rights on one folder, or read and change rights on any folder.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface IDocumentFolderRepository
    {
        DocumentFolder GetFolderById(int id);
        void CreateDocumentFolder(DocumentFolder documentFolder);
        void UpdateDocumentFolder(DocumentFolder documentFolder);
        void DeleteDocumentFolder(int id);
        bool IsFolderNameAlreadyUsed(int id, string name);
        bool FolderIsUsed(int id);
        DocumentFolderRight GetFolderRightById(int id);
        void CreateFolderRight(DocumentFolderRight folderRight);
        void UpdateFolderRight(DocumentFolderRight folderRight);
        void DeleteFolderRight(int id);
        bool RoleRightExists(int folderRightId, int documentfolderId, int roleId);
        bool PersonRightExists(int folderRightId, int documentfolderId, int personId);
        string GetRoleName(int roleId);
        string GetPersonName(int personId);
        bool UserHasRight(int documentFolderId, int personId);
        bool UserHasRightToDelete(int documentFolderId, int personId);
        bool UserHasRightToChange(int documentFolderId, int personId);
        bool UserHasRightToReadAnyFolder(int personId);
        bool UserHasRightToChangeAnyFolder(int personId);
    }
}
