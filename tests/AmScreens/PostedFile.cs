using System.IO;
using System.Text;
using System.Web;

namespace Mimerex.Tests.AmScreens
{
    /// <summary>A file as a form posts it.</summary>
    internal class PostedFile : HttpPostedFileBase
    {
        private readonly Stream stream;
        private readonly string name;

        public PostedFile(byte[] content, string name = "file.bin") { stream = new MemoryStream(content); this.name = name; }

        public PostedFile(string text, string name) : this(Encoding.UTF8.GetBytes(text), name) { }

        public override Stream InputStream => stream;
        public override string FileName => name;
        public override string ContentType => "application/octet-stream";
        public override int ContentLength => (int)stream.Length;
    }
}
