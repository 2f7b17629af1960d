/*
 * Declares attaching files or a URL link to an object by id, and removing attachments by a list of
 * ids.
 */
using System.Collections.Generic;
using Mimerex.API.Common.Model;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM
{
    public interface IObjectAttachmentService
    {
        void AddFiles(int id, IEnumerable<IAttachment> files);

        void AddLink(int id, string url);

        void RemoveAttachment(int objectId, IEnumerable<int> attachmentIds);
    }
}
