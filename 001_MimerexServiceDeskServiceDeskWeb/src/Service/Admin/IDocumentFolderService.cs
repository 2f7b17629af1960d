/*
 * Declares administration of document folders and the rights attached to them. Folders and folder
 * rights each have get by id, a combined update-or-create, and bulk delete by a list of ids.
 * Folder delete returns an integer, while right delete returns nothing. Both duplicate checks take
 * the id of the record itself alongside the name or the role and person, and UserHasRight answers
 * for one folder and one person.
 */
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Security;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Admin;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Admin
{
    public interface IDocumentFolderService
    {
        DocumentFolder GetFolderById(int id);
        void UpdateOrCreateDocumentFolder(DocumentFolder documentFolder);
        int DeleteDocumentFolder(IEnumerable<int> ids);
        bool IsFolderNameAlreadyUsed(int id, string name);
        DocumentFolderRight GetFolderRightById(int id);
        void UpdateOrCreateFolderRight(DocumentFolderRight securityRight);
        void DeleteFolderRight(IEnumerable<int> ids);
        /// <summary>
        /// roleId and personId are both nullable, so a caller may pass only one of them.
        /// </summary>
        bool IsRoleOrPersonAlreadyAssigned(int folderRightId, int documentFolderId, int? roleId, int? personId);
        bool UserHasRight(int documentFolderId, int personId);
    }
}
