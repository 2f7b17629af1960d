using System;
using System.IO;

namespace Mimerex.API.Common.Model
{
    /// <summary>
    /// A copy of an attachment whose document id and image flag are set once it is stored; its
    /// content is still read from the original.
    /// </summary>
    public class AttachmentModel : IAttachment
    {
        private readonly IAttachment original;

        public AttachmentModel(IAttachment original)
        {
            this.original = original ?? throw new ArgumentNullException(nameof(original));
            Name = original.Name;
            ContentType = original.ContentType;
            Url = original.Url;
            UniqueName = original.UniqueName;
            DocumentId = original.DocumentId;
            EmbeddedImage = original.EmbeddedImage;
        }

        public string Name { get; set; }
        public string ContentType { get; set; }
        public string Url { get; set; }
        public Guid UniqueName { get; set; }
        public int? DocumentId { get; set; }
        public bool EmbeddedImage { get; set; }

        public Stream GetStream()
        {
            return original.GetStream();
        }
    }
}
