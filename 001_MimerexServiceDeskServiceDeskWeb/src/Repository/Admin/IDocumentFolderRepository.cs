/*
 * Storage contract for document folders and for the rights granted on them to roles or persons. It
 * offers create, read, update and delete for both folders and rights. It also checks whether a
 * folder name is taken or a folder is in use, and tests whether a role or person right already
 * exists. Role and person names are looked up by id, and UserHasRight checks one person's access
 * to one folder.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Admin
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

        /// <summary>
        /// Both existence checks take the right's own id together with the folder id and the role
        /// or person id.
        /// </summary>
        bool RoleRightExists(int folderRightId, int documentfolderId, int roleId);

        bool PersonRightExists(int folderRightId, int documentfolderId, int personId);

        string GetRoleName(int roleId);

        string GetPersonName(int personId);

        bool UserHasRight(int documentFolderId, int personId);
    }
}
