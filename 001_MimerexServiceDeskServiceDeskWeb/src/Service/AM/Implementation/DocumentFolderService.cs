/*
 * Validates arguments and forwards document-folder and folder-right operations to a
 * DocumentFolderRepository. A folder is created when its id is 0 and updated otherwise, after a
 * duplicate-name check. Deletion skips folders still in use and reports how many were skipped.
 * Folder rights follow the same create-or-update rule, guarded by a check that the role or person
 * is not already assigned to the folder. Every create, edit and delete of a right writes audit
 * records through PrepareAuditLog. The user-check methods only reject non-positive ids before
 * asking the repository.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation
{
    public class DocumentFolderService : IDocumentFolderService
    {
        /// <summary>
        /// Each service instance creates its own repository; because the field is public, a caller
        /// can assign another IDocumentFolderRepository.
        /// </summary>
        public IDocumentFolderRepository documentFolderRepository = new DocumentFolderRepository();

        /// <summary>
        /// Ids of 0 or below are rejected before the lookup.
        /// </summary>
        public DocumentFolder GetFolderById(int documentFolderId)
        {
            if (documentFolderId <= 0)
            {
                throw new ArgumentOutOfRangeException("Parameter documentFolderId must be greater than 0");
            }
            return documentFolderRepository.GetFolderById(documentFolderId);
        }

        public void UpdateOrCreateDocumentFolder(DocumentFolder documentFolder)
        {
            if (documentFolder == null)
            {
                throw new ArgumentNullException(nameof(documentFolder));
            }

            // The duplicate-name check runs for both create and update and passes the folder's own
            // id along with the name.
            if (documentFolderRepository.IsFolderNameAlreadyUsed(documentFolder.id, documentFolder.Name))
            {
                throw new InvalidOperationException("DocumentFolder with name " + documentFolder.Name + " already exists");
            }

            // An id of 0 marks a folder that has not been stored yet.
            if (documentFolder.id == 0)
            {
                documentFolderRepository.CreateDocumentFolder(documentFolder);
            }
            else
            {
                documentFolderRepository.UpdateDocumentFolder(documentFolder);
            }
        }

        /// <summary>
        /// Returns how many ids were left in place because FolderIsUsed reported them as used. For
        /// example, ids {4, 7, 9} with 7 in use deletes 4 and 9 and returns 1. An empty list
        /// returns 0.
        /// </summary>
        public int DeleteDocumentFolder(IEnumerable<int> ids)
        {
            int folderWasNotDeleted = 0;

            if (ids.Count() > 0)
            {
                foreach (int id in ids)
                {
                    if (!documentFolderRepository.FolderIsUsed(id))
                    {
                        documentFolderRepository.DeleteDocumentFolder(id);
                    }
                    else
                    {
                        folderWasNotDeleted = folderWasNotDeleted + 1;
                    }
                }
            }

            return folderWasNotDeleted;
        }

        /// <summary>
        /// Empty names are rejected with ArgumentNullException, the same as null ones.
        /// </summary>
        public bool IsFolderNameAlreadyUsed(int id, string name)
        {
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name));
            }
            return documentFolderRepository.IsFolderNameAlreadyUsed(id, name);
        }

        public DocumentFolderRight GetFolderRightById(int documentFolderRightId)
        {
            if (documentFolderRightId <= 0)
            {
                throw new ArgumentOutOfRangeException("Parameter documentFolderRightId must be greater than 0");
            }
            return documentFolderRepository.GetFolderRightById(documentFolderRightId);
        }

        public void UpdateOrCreateFolderRight(DocumentFolderRight folderRight)
        {
            if (folderRight == null)
            {
                throw new ArgumentNullException(nameof(folderRight));
            }

            // When both RoleId and PersonId are set, only the role is checked, and the error
            // message names the role.
            if (IsRoleOrPersonAlreadyAssigned(folderRight.id, folderRight.DocumentFolderId, folderRight.RoleId, folderRight.PersonId))
            {
                if (folderRight.RoleId.HasValue)
                {
                    throw new InvalidOperationException($"DocumentFolderRight with RoleId {folderRight.RoleId} already exists");
                }
                else
                {
                    throw new InvalidOperationException($"DocumentFolderRight with PersonId {folderRight.PersonId} already exists");
                }
            }

            if (folderRight.id == 0)
            {
                documentFolderRepository.CreateFolderRight(folderRight);

                // The created right is passed in directly, so the audit log does not read it back
                // from the repository.
                PrepareAuditLog(AuditLog.MessageType.Info_DocumentFolderRight_NewCreated, newFolderRight:folderRight);
            }
            else
            {
                // The stored right is read before UpdateFolderRight runs, so the comparison in
                // PrepareAuditLog sees the values being replaced.
                DocumentFolderRight oldFolderRight = documentFolderRepository.GetFolderRightById(folderRight.id);

                PrepareAuditLog(AuditLog.MessageType.Info_DocumentFolderRight_Edited, newFolderRight: folderRight, oldFolderRight: oldFolderRight);

                documentFolderRepository.UpdateFolderRight(folderRight);
            }
        }

        /// <summary>
        /// Each right is logged before it is deleted, because PrepareAuditLog loads the right by id
        /// and needs it to still be stored. An empty list does nothing.
        /// </summary>
        public void DeleteFolderRight(IEnumerable<int> ids)
        {
            if (ids.Count() > 0)
            {
                foreach (int id in ids)
                {
                    PrepareAuditLog(AuditLog.MessageType.Info_DocumentFolderRight_Deleted, folderRightId: id);

                    documentFolderRepository.DeleteFolderRight(id);
                }
            }
        }

        /// <summary>
        /// At least one of roleId and personId must be present, and RoleId takes precedence when
        /// both are. folderRightId goes to the repository together with the folder and the role or
        /// person.
        /// </summary>
        public bool IsRoleOrPersonAlreadyAssigned(int folderRightId, int documentFolderId, int? roleId, int? personId)
        {
            if ((!roleId.HasValue) && (!personId.HasValue))
            {
                throw new ArgumentOutOfRangeException("One of parameters roleId or personId must be greater than 0");
            }

            if (roleId.HasValue)
            {
                return documentFolderRepository.RoleRightExists(folderRightId, documentFolderId, roleId.Value);
            }
            else
            {
                return documentFolderRepository.PersonRightExists(folderRightId, documentFolderId, personId.Value);
            }
        }

        /// <summary>
        /// Writes audit records for one right. Without newFolderRight it loads the right by
        /// folderRightId, which the delete path relies on. The display name comes from the role
        /// when RoleId is set; otherwise it comes from the person, so PersonId must then have a
        /// value.
        /// </summary>
        private void PrepareAuditLog(AuditLog.MessageType type, DocumentFolderRight newFolderRight = null, DocumentFolderRight oldFolderRight = null, int folderRightId = 0)
        {
            List<KeyValuePair<string, string>> messageParameters = new List<KeyValuePair<string, string>>();

            if (newFolderRight == null)
            {
                newFolderRight = documentFolderRepository.GetFolderRightById(folderRightId);
            }

            var folder = documentFolderRepository.GetFolderById(newFolderRight.DocumentFolderId);
            string name = "";
            if (newFolderRight.RoleId != null)
                name = documentFolderRepository.GetRoleName((int)newFolderRight.RoleId);
            else
                name = documentFolderRepository.GetPersonName((int)newFolderRight.PersonId);
            // Flags print as Yes only when they are exactly true; both null and false print No.
            string canRead = (newFolderRight.CanRead == true ? "Yes" : "No");
            string canModify = (newFolderRight.CanModify == true ? "Yes" : "No");
            string canDelete = (newFolderRight.CanDelete == true ? "Yes" : "No");

            if (type == AuditLog.MessageType.Info_DocumentFolderRight_NewCreated)
            {
                messageParameters.Add(new KeyValuePair<string, string>("Document folder", folder.Name));
                messageParameters.Add(new KeyValuePair<string, string>("Group/person", name));
                messageParameters.Add(new KeyValuePair<string, string>("Allow read", canRead));
                messageParameters.Add(new KeyValuePair<string, string>("Allow change", canModify));
                messageParameters.Add(new KeyValuePair<string, string>("Allow delete", canDelete));
                
                AuditLog.LogAuditRecord(AuditLog.MessageType.Info_DocumentFolderRight_NewCreated, messageParameters);
            }

            // An edit writes one record per changed flag. Changing only CanDelete from false to
            // true logs a single record with original No and new Yes, and an edit that changes no
            // flag logs nothing. oldFolderRight must be supplied on this path.
            if (type == AuditLog.MessageType.Info_DocumentFolderRight_Edited)
            {
                string oldCanRead = (oldFolderRight.CanRead == true ? "Yes" : "No");
                string oldCanModify = (oldFolderRight.CanModify == true ? "Yes" : "No");
                string oldCanDelete = (oldFolderRight.CanDelete == true ? "Yes" : "No");

                if (oldFolderRight.CanRead != newFolderRight.CanRead)
                {
                    messageParameters = new List<KeyValuePair<string, string>>();
                    messageParameters.Add(new KeyValuePair<string, string>("Document folder", folder.Name));
                    messageParameters.Add(new KeyValuePair<string, string>("Group/person", name));
                    messageParameters.Add(new KeyValuePair<string, string>("Allow read (original)", oldCanRead));
                    messageParameters.Add(new KeyValuePair<string, string>("Allow read (new)", canRead));
                    AuditLog.LogAuditRecord(AuditLog.MessageType.Info_DocumentFolderRight_Edited, messageParameters);
                }
                if (oldFolderRight.CanModify != newFolderRight.CanModify)
                {
                    messageParameters = new List<KeyValuePair<string, string>>();
                    messageParameters.Add(new KeyValuePair<string, string>("Document folder", folder.Name));
                    messageParameters.Add(new KeyValuePair<string, string>("Group/person", name));
                    messageParameters.Add(new KeyValuePair<string, string>("Allow change (original)", oldCanModify));
                    messageParameters.Add(new KeyValuePair<string, string>("Allow change (new)", canModify));
                    AuditLog.LogAuditRecord(AuditLog.MessageType.Info_DocumentFolderRight_Edited, messageParameters);
                }
                if (oldFolderRight.CanDelete != newFolderRight.CanDelete)
                {
                    messageParameters = new List<KeyValuePair<string, string>>();
                    messageParameters.Add(new KeyValuePair<string, string>("Document folder", folder.Name));
                    messageParameters.Add(new KeyValuePair<string, string>("Group/person", name));
                    messageParameters.Add(new KeyValuePair<string, string>("Allow delete (original)", oldCanDelete));
                    messageParameters.Add(new KeyValuePair<string, string>("Allow delete (new)", canDelete));
                    AuditLog.LogAuditRecord(AuditLog.MessageType.Info_DocumentFolderRight_Edited, messageParameters);
                }
            }

            // Deletion logs the full state of the right as it was loaded before removal.
            if (type == AuditLog.MessageType.Info_DocumentFolderRight_Deleted)
            {
                messageParameters.Add(new KeyValuePair<string, string>("Document folder", folder.Name));
                messageParameters.Add(new KeyValuePair<string, string>("Group/person", name));
                messageParameters.Add(new KeyValuePair<string, string>("Allow read", canRead));
                messageParameters.Add(new KeyValuePair<string, string>("Allow change", canModify));
                messageParameters.Add(new KeyValuePair<string, string>("Allow delete", canDelete));

                AuditLog.LogAuditRecord(AuditLog.MessageType.Info_DocumentFolderRight_Deleted, messageParameters);
            }
        }

        #region User check
        /// <summary>
        /// Each user check rejects a non-positive folder or person id with
        /// ArgumentOutOfRangeException. Otherwise it returns the repository's answer unchanged.
        /// </summary>
        public bool UserHasRight(int documentFolderId, int personId)
        {
            if (documentFolderId <= 0 || personId <= 0)
            {
                throw new ArgumentOutOfRangeException("One of parameters documentFolderId or personId must be greater than 0");
            }
            return documentFolderRepository.UserHasRight(documentFolderId, personId);
        }

        public bool UserHasRightToDelete(int documentFolderId, int personId)
        {
            if (documentFolderId <= 0 || personId <= 0)
            {
                throw new ArgumentOutOfRangeException("One of parameters documentFolderId or personId must be greater than 0");
            }
            return documentFolderRepository.UserHasRightToDelete(documentFolderId, personId);
        }

        public bool UserHasRightToChange(int documentFolderId, int personId)
        {
            if (documentFolderId <= 0 || personId <= 0)
            {
                throw new ArgumentOutOfRangeException("One of parameters documentFolderId or personId must be greater than 0");
            }
            return documentFolderRepository.UserHasRightToChange(documentFolderId, personId);
        }

        public bool UserHasRightToReadAnyFolder(int personId)
        {
            if (personId <= 0)
            {
                throw new ArgumentOutOfRangeException("Parameter personId must be greater than 0");
            }
            return documentFolderRepository.UserHasRightToReadAnyFolder(personId);
        }

        public bool UserHasRightToChangeAnyFolder(int personId)
        {
            if (personId <= 0)
            {
                throw new ArgumentOutOfRangeException("Parameter personId must be greater than 0");
            }
            return documentFolderRepository.UserHasRightToChangeAnyFolder(personId);
        }

        #endregion
    }
}
