/*
 * Declares data access for tblDocument records. It covers reading, inserting with an int result,
 * updating, and removing a document from notifications, objects, licenses and documents. It also
 * covers deleting permanently or per person, restoring, counting linked objects, licenses and
 * attachments, and linking or unlinking objects, licenses and attachments. CanRead, CanModify and
 * CanDelete answer per document id and person id. SuggestDocument has one overload with a search
 * sample and one without. RemoveObjectLinks takes many document ids at once, while
 * RemoveLicenseLinks takes one.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface IAMDocumentRepository
    {
        API.Common.Model.Database.tblDocument GetById(int id);
        void DeleteFromNotifications(int id);
        void DeleteFromObjects(int id);
        void DeleteFromLicenses(int id);
        void DeleteFromDocuments(int id);
        void DeletePermanently(int id);
        void Delete(int id, int personId);
        void RestoreDeleted(int id);
        int GetObjectCountForDocument(int id);
        int GetLicenseCountForDocument(int id, int personId);
        IEnumerable<AMDocumentsTypeModel> GetDocumentTypes();
        int GetAttachmentCountForDocument(int id);
        int Insert(API.Common.Model.Database.tblDocument document);
        void Update(API.Common.Model.Database.tblDocument document);
        void BulkDocumentFolderChange(IEnumerable<int> documentIds, int documentFolderId);
        void LinkObjects(int id, IEnumerable<int> objectIds);
        void LinkLicenses(int id, IEnumerable<int> licenseIds);
        void LinkAttachments(int id, IEnumerable<int> attachmentIds);
        void RemoveObjectLinks(IEnumerable<int> ids, IEnumerable<int> objectIds, int personId);
        void RemoveLicenseLinks(int id, IEnumerable<int> licenseIds);
        bool CanRead(int id, int personId);
        bool CanModify(int id, int personId);
        bool CanDelete(int id, int personId);
        IEnumerable<object> SuggestDocument(int personId);
        IEnumerable<object> SuggestDocument(string sample, int personId);
    }
}
