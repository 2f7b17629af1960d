/*
 * Adds and removes attachments on an object, checking the current person's WriteGeneralInfoObject
 * right on that object first. Without that right, each method returns silently and changes
 * nothing. Uploaded files become documents through the injected document repository and are then
 * linked to the object in one call. URLs are stored as link documents on the object. Removal sorts
 * the requested attachments into AM documents, whose object link is dropped, and object-owned
 * documents, which are removed.
 */
using System.Collections.Generic;
using System.Linq;
using Mimerex.API.AM;
using Mimerex.API.Common.Model;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.API.Common.Repository;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation
{
    public class ObjectAttachmentService : IObjectAttachmentService
    {
        /// <summary>
        /// Supplied through the constructor, unlike the two public repository fields below, which
        /// each instance creates itself.
        /// </summary>
        private readonly IDocumentRepository documentRepository;
        public IObjectRepository objectRepository = new ObjectRepository();
        public IAMDocumentRepository amDocumentRepository = new AMDocumentRepository();

        public ObjectAttachmentService(IDocumentRepository documentRepository)
        {
            this.documentRepository = documentRepository;
        }

        public void AddFiles(int id, IEnumerable<IAttachment> files)
        {
            if (ObjectRight.CheckForUser(PersonPrincipal.CurrentPersonId, id, Mimerex.API.AM.Model.ObjectRight.Right.WriteGeneralInfoObject))
            {
                var attachmentIdList = new List<int>();
                foreach (var file in files)
                {
                    // Each file is inserted as its own document owned by the current person. The
                    // returned ids keep file order, and nothing is linked until all inserts have
                    // finished.
                    attachmentIdList.Add(documentRepository.Insert(file, PersonPrincipal.CurrentPersonId));
                }
                // An empty files sequence still reaches LinkAttachments, with an empty id list.
                objectRepository.LinkAttachments(id, attachmentIdList);
            }
        }

        public void AddLink(int id, string url)
        {
            if (ObjectRight.CheckForUser(PersonPrincipal.CurrentPersonId, id, Mimerex.API.AM.Model.ObjectRight.Right.WriteGeneralInfoObject))
            {
                // A null or empty url is ignored silently, with no error raised.
                if (!string.IsNullOrEmpty(url))
                {
                    // The url is written both to sDocument and to Url. The creation time is taken
                    // in UTC.
                    var link = new tDocument();
                    link.sDocument = url;
                    link.NodeId = id;
                    link.Created = System.DateTime.UtcNow;
                    link.CreatedByPersonId = PersonPrincipal.CurrentPersonId;
                    link.Url = url;
                    link.EmbededImage = false;
                    documentRepository.Insert(link);
                }
            }
        }

        public void RemoveAttachment(int objectId, IEnumerable<int> attachmentIds)
        {
            if (ObjectRight.CheckForUser(PersonPrincipal.CurrentPersonId, objectId, Mimerex.API.AM.Model.ObjectRight.Right.WriteGeneralInfoObject))
            {
                // Attachment info is loaded for the ids given, whether or not they belong to
                // objectId. The loop below filters them.
                var attachmentInfoList = objectRepository.GetAttachmentInfo(attachmentIds);

                var generalAttachmentIdsList = new List<int>();
                var amAttachmentIdsList = new List<int>();

                // An attachment with an AMDocumentId is an AM document that may be shared, so only
                // its link to this object is dropped; otherwise, when NodeId is this object, the document
                // belongs to the node and is removed whole. Other rows are skipped, and
                // duplicate ids are collected only once.
                foreach (var attachmentInfo in attachmentInfoList)
                {
                    //musime overit, zda-li je prilohou k objektu, nebo-li patri k tiketu
                    if (attachmentInfo.AMDocumentId != null && !amAttachmentIdsList.Contains((int)attachmentInfo.AMDocumentId))
                    {
                        amAttachmentIdsList.Add((int)attachmentInfo.AMDocumentId);
                    }
                    else if (attachmentInfo.NodeId == objectId && !generalAttachmentIdsList.Contains(attachmentInfo.iDocumentId))
                    {
                        generalAttachmentIdsList.Add(attachmentInfo.iDocumentId);
                    }
                }

                // The AM links are removed only for this one object, and the current person is
                // passed to the repository call.
                if (amAttachmentIdsList.Any())
                {
                    amDocumentRepository.RemoveObjectLinks(amAttachmentIdsList, new List<int> { objectId }, PersonPrincipal.CurrentPersonId);
                }

                // The AM link removal runs first, then the whole-document removal. Each step is
                // skipped when its list is empty.
                if (generalAttachmentIdsList.Any())
                {
                    documentRepository.Remove(generalAttachmentIdsList);
                }
            }
        }
    }
}
