/*
 * Describes a store of temporary documents grouped under a caller-supplied Guid. Add returns a
 * Guid, and Get and Remove take the group Guid plus a second Guid. The Copy methods fill a group
 * from an act, article, template, ticket or document and return the copied files keyed by Guid. A
 * group can then be read out as System.Net.Mail, Rebex.Mail or API attachments. Both mail
 * namespaces define an Attachment type, which is why the members spell those types out in full.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System.Collections.Generic;
using System.IO;
using System;
using System.Net.Mail;
using Rebex.Mail;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore
{
    public interface ITemporaryDocumentsStore
    {
        Guid Add(Guid uniqueId, tDocument document, Stream stream);

        bool Remove(Guid uniqueId, Guid fileId);

        bool RemoveAll(Guid uniqueId);

        List<DocumentsDuplicity> documents { get; set; }

        StreamedDocument Get(Guid uniqueId, Guid id);

        Dictionary<Guid, StreamedDocument> GetFiles(Guid uniqueId);

        IEnumerable<System.Net.Mail.Attachment> GetAttachments(Guid uniqueId);

        IDictionary<Guid, StreamedDocument> CopyFromAct(Guid uniqueId, int actId, bool withEmbeddedImages = true);

        IDictionary<Guid, StreamedDocument> CopyFromArticle(Guid uniqueId, int articleId, bool picturesAsAttachment);

        IDictionary<Guid, StreamedDocument> CopyFromTemplate(Guid uniqueId, int templateId);

        IDictionary<Guid, StreamedDocument> CopyFromTicket(Guid uniqueId, int ticketId);

        IDictionary<Guid, StreamedDocument> Copy(Guid uniuqeId, int documnetId);

        IEnumerable<Rebex.Mail.Attachment> GetAttachmentsRebex(Guid uniqueId);

        Dictionary<Guid, Rebex.Mail.Attachment> GetAttachmentsRebexWithGuid(Guid uniqueId);

        IEnumerable<API.Common.Model.IAttachment> ToApiAttachments(Guid uniqueId);

        bool RemoveAllWithDirectory(Guid uniqueId);
    }
}
