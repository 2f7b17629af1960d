using System;
using System.IO;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments
{
    /// <summary>
    /// A link attached to a document: an attachment with an address and no content of its own.
    /// </summary>
    public class LinksModel : API.Common.Model.IAttachment
    {
        public LinksModel(string url, Guid uniqueName)
        {
            Url = url;
            UniqueName = uniqueName;
        }

        public bool EmbeddedImage => false;

        public string Url { get; }

        /// <summary>A link is named by its address.</summary>
        public string Name => Url;

        public Guid UniqueName { get; }

        public int? DocumentId => null;

        public string ContentType => null;

        /// <summary>A link has no content.</summary>
        public Stream GetStream()
        {
            return null;
        }
    }
}
