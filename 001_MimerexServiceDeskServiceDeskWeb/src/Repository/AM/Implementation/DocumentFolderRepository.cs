/*
 * Stores document folders and their access rights with Dapper, and answers permission questions
 * for a single person. Every method opens a ConnectionScope in a using block and passes its
 * transaction to each command it runs. A right row belongs to a folder and names either a person
 * directly or a role, and tRolePerson links roles to persons; the UserHasRight queries union both
 * paths. Deleting a folder removes its right rows first, while FolderIsUsed reports whether
 * tblDocument still has documents in that folder.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using Dapper.Contrib.Extensions;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    public class DocumentFolderRepository : IDocumentFolderRepository
	{
        public DocumentFolder GetFolderById(int id)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                // Dapper.Contrib looks the row up by its key property and returns null when no
                // folder has this id.
                return scopeInfo.Connection.Get<DocumentFolder>(id, scopeInfo.Transaction);
            }
        }

        public void CreateDocumentFolder(DocumentFolder documentFolder)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                scopeInfo.Connection.Insert(documentFolder, scopeInfo.Transaction);
            }
        }

        public void UpdateDocumentFolder(DocumentFolder documentFolder)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                scopeInfo.Connection.Update(documentFolder, scopeInfo.Transaction);
            }
        }

        public void DeleteDocumentFolder(int id)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {

                // Right rows are removed before the folder so that no right is left pointing at a
                // folder id that no longer exists; both deletes run on the same scope transaction.
                string query = "DELETE FROM DocumentFolderRight WHERE DocumentFolderId = @id";
                scopeInfo.Connection.Execute(query, new { id = id }, scopeInfo.Transaction);

                // Documents in tblDocument are not touched here, so a caller wanting to keep them
                // consistent checks FolderIsUsed before calling this.
                query = "DELETE FROM DocumentFolder WHERE id = @id";
                scopeInfo.Connection.Execute(query, new { id = id }, scopeInfo.Transaction);
            }
        }

        public bool FolderIsUsed(int id)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                // COUNT is turned into a bit so that ExecuteScalar<bool> receives true for one or
                // more documents and false for zero.
                string query = @"
                    SELECT CAST(CASE WHEN COUNT(*) > 0 THEN 1 ELSE 0 END AS bit)
                    FROM tblDocument WHERE DocumentFolderId = @id";
                return scopeInfo.Connection.ExecuteScalar<bool>(query, new { id = id }, scopeInfo.Transaction);
            }
        }

        public bool IsFolderNameAlreadyUsed(int id, string name)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                string query = @"SELECT id FROM DocumentFolder WHERE Name = @name";
                // Only the first matching id is read; if several folders already share the name,
                // which one is compared depends on row order.
                int? result = scopeInfo.Connection.QueryFirstOrDefault<int?>(query, new { name = name }, scopeInfo.Transaction);
                // The caller's own id is excluded so that saving a folder under its unchanged name
                // is allowed: if folder 7 is named Contracts, (7, "Contracts") gives false, while
                // (3, "Contracts") gives true.
                return result != null && result != id;
            }
        }


        public DocumentFolderRight GetFolderRightById(int id)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                // Returns null when no right row has this id.
                return scopeInfo.Connection.Get<DocumentFolderRight>(id, scopeInfo.Transaction);
            }
        }

        public void CreateFolderRight(DocumentFolderRight folderRight)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                scopeInfo.Connection.Insert(folderRight, scopeInfo.Transaction);
            }
        }

        public void UpdateFolderRight(DocumentFolderRight folderRight)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                scopeInfo.Connection.Update(folderRight, scopeInfo.Transaction);
            }
        }

        public void DeleteFolderRight(int id)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                string query = "DELETE FROM DocumentFolderRight WHERE id = @id";
                scopeInfo.Connection.Execute(query, new { id = id }, scopeInfo.Transaction);
            }
        }

        /// <summary>
        /// Checks whether the folder already grants a right to this role on some other right row;
        /// passing the id of the right being edited keeps that row from counting as a duplicate of
        /// itself.
        /// </summary>
        public bool RoleRightExists(int folderRightId, int documentfolderId, int roleId)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                string query = @"SELECT id FROM DocumentFolderRight WHERE RoleId = @roleId and DocumentFolderId = @documentfolderId";
                int? result = scopeInfo.Connection.QueryFirstOrDefault<int?>(query, new { roleId = roleId, documentfolderId = documentfolderId }, scopeInfo.Transaction);
                return result != null && result != folderRightId;
            }
        }

        /// <summary>
        /// Works like RoleRightExists, keyed on the person instead of the role.
        /// </summary>
        public bool PersonRightExists(int folderRightId, int documentfolderId, int personId)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                string query = @"SELECT id FROM DocumentFolderRight WHERE PersonId = @personId and DocumentFolderId = @documentfolderId";
                int? result = scopeInfo.Connection.QueryFirstOrDefault<int?>(query, new { personId = personId, documentfolderId = documentfolderId }, scopeInfo.Transaction);
                return result != null && result != folderRightId;
            }
        }

        public string GetRoleName(int roleId)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                string query = @"
                    SELECT sRole FROM tRole WHERE iRoleId = @roleId";
                // ExecuteScalar gives null when no role has this id.
                return scopeInfo.Connection.ExecuteScalar<string>(query, new { roleId = roleId }, scopeInfo.Transaction);
            }
        }

        public string GetPersonName(int personId)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                string query = @"
                    SELECT sPerson FROM tPerson WHERE iPersonId = @personId";
                // Gives null when no person has this id.
                return scopeInfo.Connection.ExecuteScalar<string>(query, new { personId = personId }, scopeInfo.Transaction);
            }
        }

        public bool UserHasRight(int documentFolderId, int personId)
        {
			// The first branch finds rights granted to the person directly, and the second finds
			// rights granted through any role the person holds; no flag is tested, so any right
			// row on the folder counts as access.
			string query = @"
					SELECT id FROM DocumentFolderRight WHERE PersonId = @personId and DocumentFolderId = @documentFolderId
                    UNION
                    SELECT id FROM DocumentFolderRight join tRolePerson on tRolePerson.liRolePersonRoleId = DocumentFolderRight.RoleId and tRolePerson.liRolePersonPersonId = @personId where DocumentFolderRight.DocumentFolderId = @documentFolderId
                    ";
			using (var scopeInfo = ConnectionScope.Get())
            {
                // The value read is the first matching right id rather than a count; with no rows
                // QueryFirstOrDefault<int> returns 0, which gives false.
                int count = scopeInfo.Connection.QueryFirstOrDefault<int>(query, new { documentFolderId = documentFolderId, personId = personId }, scopeInfo.Transaction);
                return count > 0;
            }
        }
        public bool UserHasRightToDelete(int documentFolderId, int personId)
        {
            // The same two paths as UserHasRight, with CanDelete = 1 required on both branches, so
            // a right without that flag grants no delete permission.
            string query = @"
					SELECT id FROM DocumentFolderRight WHERE PersonId = @personId and DocumentFolderId = @documentFolderId and CanDelete = 1 
                    UNION
                    SELECT id FROM DocumentFolderRight join tRolePerson on tRolePerson.liRolePersonRoleId = DocumentFolderRight.RoleId and tRolePerson.liRolePersonPersonId = @personId 
                    where DocumentFolderRight.DocumentFolderId = @documentFolderId and CanDelete = 1
                    ";
            using (var scopeInfo = ConnectionScope.Get())
            {
                int count = scopeInfo.Connection.QueryFirstOrDefault<int>(query, new { documentFolderId = documentFolderId, personId = personId }, scopeInfo.Transaction);
                return count > 0;
            }
        }

        public bool UserHasRightToChange(int documentFolderId, int personId)
        {
            // The same two paths, with CanModify = 1 required on both branches.
            string query = @"
					SELECT id FROM DocumentFolderRight WHERE PersonId = @personId and DocumentFolderId = @documentFolderId and CanModify = 1 
                    UNION
                    SELECT id FROM DocumentFolderRight join tRolePerson on tRolePerson.liRolePersonRoleId = DocumentFolderRight.RoleId and tRolePerson.liRolePersonPersonId = @personId 
                    where DocumentFolderRight.DocumentFolderId = @documentFolderId and CanModify = 1
                    ";
            using (var scopeInfo = ConnectionScope.Get())
            {
                int count = scopeInfo.Connection.QueryFirstOrDefault<int>(query, new { documentFolderId = documentFolderId, personId = personId }, scopeInfo.Transaction);
                return count > 0;
            }
        }

        public bool UserHasRightToReadAnyFolder(int personId)
        {
            // There is no folder filter, so one right row on any folder, direct or through a role,
            // is enough to return true.
            string query = @"
					SELECT id FROM DocumentFolderRight WHERE PersonId = @personId
                    UNION
                    SELECT id FROM DocumentFolderRight join tRolePerson on tRolePerson.liRolePersonRoleId = DocumentFolderRight.RoleId and tRolePerson.liRolePersonPersonId = @personId
                    ";
            using (var scopeInfo = ConnectionScope.Get())
            {
                int count = scopeInfo.Connection.QueryFirstOrDefault<int>(query, new { personId = personId }, scopeInfo.Transaction);
                return count > 0;
            }
        }

        public bool UserHasRightToChangeAnyFolder(int personId)
        {
            // Like UserHasRightToReadAnyFolder, but only right rows with CanModify = 1 count, on
            // either path.
            string query = @"
					SELECT id FROM DocumentFolderRight WHERE PersonId = @personId and CanModify = 1
                    UNION
                    SELECT id FROM DocumentFolderRight 
                        join tRolePerson on tRolePerson.liRolePersonRoleId = DocumentFolderRight.RoleId and tRolePerson.liRolePersonPersonId = @personId 
                        WHERE CanModify = 1
                    ";
            using (var scopeInfo = ConnectionScope.Get())
            {
                // With no rows this reads 0 and returns false.
                int count = scopeInfo.Connection.QueryFirstOrDefault<int>(query, new { personId = personId }, scopeInfo.Transaction);
                return count > 0;
            }
        }
    }
}
