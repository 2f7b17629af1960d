using System;
using System.IO;

namespace Mimerex.API.Common.Model
{
    /// <summary>
    /// A file handed to the library (an upload, a stored document or a link).
    /// </summary>
    public interface IAttachment
    {
        string Name { get; }
        string ContentType { get; }
        /// <summary>For a link: its address; for a file: null.</summary>
        string Url { get; }
        /// <summary>The upload's id; HTML refers to the file by "[$cid:UniqueName$]" until it is stored.</summary>
        Guid UniqueName { get; }
        /// <summary>The tDocument row once the file is stored, else null.</summary>
        int? DocumentId { get; }
        /// <summary>True when the HTML shows the file as an image.</summary>
        bool EmbeddedImage { get; }
        Stream GetStream();
    }
}
