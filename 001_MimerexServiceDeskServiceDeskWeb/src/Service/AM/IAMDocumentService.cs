using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.Common.Model;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM
{
    /// <summary>
    /// Asset management documents: their links, attachments and access checks.
    /// </summary>
    public interface IAMDocumentService
    {
        void Delete(IEnumerable<int> ids);

        /// <summary>
        /// Brings back documents previously removed through Delete.
        /// </summary>
        void RestoreDeleted(IEnumerable<int> ids);

        IEnumerable<AMDocumentsTypeModel> GetDocumentTypes();

        tblDocument GetById(int id);

        int GetObjectCountForDocument(int id);

        /// <summary>
        /// Only the licence count is computed for a given person.
        /// </summary>
        int GetLicenseCountForDocument(int id, int personId);

        int GetAttachmentCountForDocument(int id);

        /// <summary>
        /// Returns the document id whether the document was created or updated.
        /// </summary>
        int CreateOrUpdate(AMDocumentsEditModel model);

        IEnumerable<Mimerex.API.Common.Model.Database.tDocument> GetAttachmentsById(int id);

        void LinkObjects(int id, IEnumerable<int> list);

        void LinkLicenses(int id, IEnumerable<int> list);

        /// <summary>
        /// Takes the acting person, unlike RemoveLicenseLinks.
        /// </summary>
        void RemoveObjectLinks(int id, IEnumerable<int> list, int personId);

        void RemoveLicenseLinks(int id, IEnumerable<int> list);

        /// <summary>
        /// Adds the files as attachments of the existing document.
        /// </summary>
        void AddFilesToDocument(int id, IEnumerable<IAttachment> files);

        /// <summary>
        /// Read, modify and delete rights are checked separately for each person.
        /// </summary>
        bool CanRead(int id, int personId);

        bool CanModify(int id, int personId);

        bool CanDelete(int id, int personId);

        IEnumerable<object> SuggestDocument(string sample);
    }

}
