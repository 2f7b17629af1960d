/*
 * Manages asset-management documents for the current user: creating or updating them, linking
 * objects, licenses and file attachments, deleting, restoring and checking rights. Permission
 * checks use the folder service and the current person from PersonPrincipal. Reads and writes go
 * to the AM document repository, and attachment files are stored through the injected document
 * repository. On creation, the document row is inserted first inside a connection-scope
 * transaction, because its new id is needed to link attachments, objects and licenses. Read,
 * modify and delete rights are cached per document and person.
 */
using Mimerex.API.AM.Repository;
using Mimerex.API.Common.Model;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.API.Common.Repository;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation
{
    public class AMDocumentService : IAMDocumentService
    {
        private readonly IDocumentRepository documentRepository;
        private readonly IObjectPropertyRepository propertyRepository;
        /// <summary>
        /// Unlike the two constructor-injected repositories, these collaborators are created from
        /// concrete types when the service is built. Being public fields, they can be reassigned
        /// afterwards.
        /// </summary>
        public IAMDocumentRepository amDocumentRepository = new AMDocumentRepository();
        public IDocumentFolderService documentFolderService = new DocumentFolderService();
        public ISoftwareLicenseService licenseService = new SoftwareLicenseService();
        public IUtilsService utilsService = new UtilsService();

        public AMDocumentService(IDocumentRepository documentRepository, IObjectPropertyRepository propertyRepository)
        {
            this.documentRepository = documentRepository;
            this.propertyRepository = propertyRepository;
        }

        /// <summary>
        /// Ids are handled in order. A document that already has dteRemoved set is purged: its
        /// notification, object, license and document links are cleared, then it is deleted
        /// permanently. Any other document is only marked removed by the current person. A missing
        /// document throws ArgumentException at once. The first document the user may not delete,
        /// or one with a SignDate, stops the loop. Ids handled before it stay deleted, and an
        /// AccessViolationException is then thrown.
        /// </summary>
        public void Delete(IEnumerable<int> ids)
        {
            if (ids == null || !ids.Any()) throw new ArgumentNullException("Parameter ids is not set or has zero elements");
            bool hasError = false;
            foreach (int id in ids)
            {
                tblDocument document = amDocumentRepository.GetById(id);
                if (document == null) throw new ArgumentException("Document does not exists.");
                if (!documentFolderService.UserHasRightToDelete(document.DocumentFolderId, PersonPrincipal.CurrentPersonId) || document.SignDate.HasValue)
                {
                    hasError = true;
                    break;
                }
                if (document.dteRemoved.HasValue)
                {
                    amDocumentRepository.DeleteFromNotifications(id);
                    amDocumentRepository.DeleteFromObjects(id);
                    amDocumentRepository.DeleteFromLicenses(id);
                    amDocumentRepository.DeleteFromDocuments(id);
                    amDocumentRepository.DeletePermanently(id);
                }
                else amDocumentRepository.Delete(id, PersonPrincipal.CurrentPersonId);
            }

            if (hasError) throw new System.AccessViolationException(Localization.DocumentCouldNotBeRemoved);
        }

        /// <summary>
        /// Needs change rights on each document's folder. Only documents with dteRemoved set are
        /// restored, and others are skipped without error. As in Delete, the first refused document
        /// stops the loop, earlier restores remain, and an AccessViolationException follows.
        /// </summary>
        public void RestoreDeleted(IEnumerable<int> ids)
        {
            if (ids == null || !ids.Any()) throw new ArgumentNullException("Parameter ids is not set or has zero elements");
            bool hasError = false;
            foreach (int id in ids)
            {
                tblDocument document = amDocumentRepository.GetById(id);
                if (document == null) throw new ArgumentException("Document does not exists.");
                if (!documentFolderService.UserHasRightToChange(document.DocumentFolderId, PersonPrincipal.CurrentPersonId))
                {
                    hasError = true;
                    break;
                }
                if (document.dteRemoved.HasValue)
                    amDocumentRepository.RestoreDeleted(id);
            }

            if (hasError) throw new System.AccessViolationException(Localization.DocumentCouldNotBeRestored);
        }

        public IEnumerable<AMDocumentsTypeModel> GetDocumentTypes()
        {
            return amDocumentRepository.GetDocumentTypes();
        }
        
        public tblDocument GetById(int id)
        {
            return amDocumentRepository.GetById(id);
        }

        /// <summary>
        /// The parsed id list picks one of three paths. With two or more ids, such as 4 and 9, only
        /// their folder is changed and 0 is returned. With one id, the stored document is loaded,
        /// overwritten and its id returned. With none, a new document is inserted and its new id
        /// returned.
        /// </summary>
        public int CreateOrUpdate(AMDocumentsEditModel model)
        {
            List<int> idsFromModel = model.Ids.ToIntList();
            if (idsFromModel.Count() > 1)
            {
                amDocumentRepository.BulkDocumentFolderChange(idsFromModel, model.DocumentFolder);
                return 0;
            }

            tblDocument dbModel = idsFromModel.Any() ? GetById(idsFromModel.First()) : new tblDocument();

            dbModel.Name = model.Name;
            dbModel.txtIdNumber2 = model.ExternalIdNumber;
            dbModel.txtMemo = model.Notes;
            dbModel.IssuedDate = model.Issued;
            dbModel.DocumentFolderId = model.DocumentFolder;
            // The vendor is kept only for license-type documents; any other type stores null.
            dbModel.lintResellerCompanyId = model.Type == (int)AMAttachmentTypeEnum.License
                ? model.Vendor
                : (int?)null;
            if (idsFromModel.Any())
            {
                // On update, TransferConfirmTypeId becomes 1 only for a document-type record
                // signed on paper; otherwise the stored value is kept.
                if (model.Type == (int)AMAttachmentTypeEnum.Document && model.SignedOnPaper) dbModel.TransferConfirmTypeId = 1;
                amDocumentRepository.Update(dbModel);
                return dbModel.id;
            }

            // A new record takes its IdNumber either from the property sequence chosen by Type + 1
            // or from the number entered in the model.
            if (model.IsIdNumberGenerated)
                dbModel.IdNumber = propertyRepository.GetNextSeqValue(model.Type + 1);
            else dbModel.IdNumber = model.IdNumber;
            dbModel.lintDocumentKindId = model.Type;
            dbModel.CreatedDate = DateTime.UtcNow;
            dbModel.liCreatedPersonId = PersonPrincipal.CurrentPersonId;
            dbModel.TransferConfirmTypeId = 1;

            // The insert and every link step share one transaction. An exception from any of them,
            // such as LinkObjects rejecting an object, leaves the scope before CommitTransaction
            // runs.
            using (var scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();

                int id = amDocumentRepository.Insert(dbModel);
                AddFilesToDocument(id, model.AttachmentsList);
                if (!string.IsNullOrEmpty(model.Objects))
                    LinkObjects(id, model.Objects.ToIntList());

                if (!string.IsNullOrEmpty(model.Licenses))
                    LinkLicenses(id, model.Licenses.ToIntList());

                scope.CommitTransaction();

                return id;
            }
        }

        public int GetObjectCountForDocument(int id)
        {
            return amDocumentRepository.GetObjectCountForDocument(id);
        }

        public int GetLicenseCountForDocument(int id, int personId)
        {
            return amDocumentRepository.GetLicenseCountForDocument(id, personId);
        }

        public int GetAttachmentCountForDocument(int id)
        {
            return amDocumentRepository.GetAttachmentCountForDocument(id);
        }

        public IEnumerable<tDocument> GetAttachmentsById(int id)
        {
            return documentRepository.GetByAMDocumentId(id);
        }

        /// <summary>
        /// Objects the current person cannot read are dropped, and the rest are linked. Only then
        /// is InvalidOperationException thrown if anything was dropped. With ids 1, 2 and 3 where 2
        /// is unreadable, 1 and 3 are linked and the exception is still raised.
        /// </summary>
        public void LinkObjects(int id, IEnumerable<int> objectIds)
        {
            List<int> objectIdsAsList = objectIds.ToList();
            int numberOfIds = objectIdsAsList.Count();

            foreach (int objectId in objectIds)
            {
                if (!Mimerex.API.AM.ObjectRight.CheckForUser(PersonPrincipal.CurrentPersonId, objectId, Mimerex.API.AM.Model.ObjectRight.Right.Read))
                    objectIdsAsList.Remove(objectId);
            }

            amDocumentRepository.LinkObjects(id, objectIdsAsList);

            if (numberOfIds != objectIdsAsList.Count())
                throw new InvalidOperationException(Localization.DocumentCouldNotBeLinked);
        }

        /// <summary>
        /// Runs inside its own transaction and calls SetContextInfo before the repository write,
        /// the same pattern as RemoveLicenseLinks.
        /// </summary>
        public void LinkLicenses(int id, IEnumerable<int> licenseIds)
        {
            string documentId = GetById(id).IdNumber;

            using (var scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();

                utilsService.SetContextInfo();

                amDocumentRepository.LinkLicenses(id, licenseIds);

                scope.CommitTransaction();
            }
        }

        /// <summary>
        /// The single document id is wrapped in a list because the repository call takes several
        /// documents.
        /// </summary>
        public void RemoveObjectLinks(int id, IEnumerable<int> objectIds, int personId)
        {
            amDocumentRepository.RemoveObjectLinks(new List<int> { id }, objectIds, personId);
        }

        public void RemoveLicenseLinks(int id, IEnumerable<int> licenseIds)
        {
            string documentId = GetById(id).IdNumber;

            using (var scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();

                utilsService.SetContextInfo();

                amDocumentRepository.RemoveLicenseLinks(id, licenseIds);

                scope.CommitTransaction();
            }
        }

        /// <summary>
        /// Each file is stored first to obtain its attachment id. All collected ids are then linked
        /// to the document in one call.
        /// </summary>
        public void AddFilesToDocument(int id, IEnumerable<IAttachment> files)
        {
            List<int> attachmentIds = new List<int>();
            foreach (IAttachment file in files)
            {
                attachmentIds.Add(documentRepository.Insert(file));
            }
            amDocumentRepository.LinkAttachments(id, attachmentIds);
        }

        /// <summary>
        /// Cached under a key built from document, person and right, for example
        /// AMDocumentId5_Person7_read, with a one-minute lifetime. A repeated check for the same
        /// pair can be answered from the cache instead of the repository.
        /// </summary>
        public bool CanRead(int id, int personId)
        {
            return CacheUtil.GetOrCreateCachedItem(
                string.Format("AMDocumentId{0}_Person{1}_read", id, personId),
                () => amDocumentRepository.CanRead(id, personId),
                minutes: 1);
        }

        public bool CanModify(int id, int personId)
        {
            return CacheUtil.GetOrCreateCachedItem(
                string.Format("AMDocumentId{0}_Person{1}_modify", id, personId),
                () => amDocumentRepository.CanModify(id, personId),
                minutes: 1);
        }

        public bool CanDelete(int id, int personId)
        {
            return CacheUtil.GetOrCreateCachedItem(
                string.Format("AMDocumentId{0}_Person{1}_delete", id, personId),
                () => amDocumentRepository.CanDelete(id, personId),
                minutes: 1);
        }

        /// <summary>
        /// A null or empty sample uses the repository overload without text. Both calls are scoped
        /// to the current person.
        /// </summary>
        public IEnumerable<object> SuggestDocument(string sample)
        {
            if (string.IsNullOrEmpty(sample))
                return amDocumentRepository.SuggestDocument(PersonPrincipal.CurrentPersonId);
            return amDocumentRepository.SuggestDocument(sample, PersonPrincipal.CurrentPersonId);
        }
    }
}
