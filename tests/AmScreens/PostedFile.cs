using System.IO;
using System.Reflection;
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

        /// <summary>Files of the request's multipart form (Request.Files), as Mono's HttpRequest reads them from a posted form.</summary>
        public static void Post(HttpRequest request, params (string name, byte[] content)[] files)
        {
            const BindingFlags instance = BindingFlags.Instance | BindingFlags.NonPublic;
            var collection = (HttpFileCollection)typeof(HttpFileCollection).GetConstructor(instance, null, new System.Type[0], null).Invoke(null);
            var constructor = typeof(HttpPostedFile).GetConstructor(instance, null, new[] { typeof(string), typeof(string), typeof(Stream), typeof(long), typeof(long) }, null);
            foreach (var (name, content) in files)
                typeof(HttpFileCollection).GetMethod("AddFile", instance).Invoke(collection, new[] { name,
                    constructor.Invoke(new object[] { name, "application/octet-stream", new MemoryStream(content), 0L, (long)content.Length }) });
            typeof(HttpRequest).GetField("files", instance).SetValue(request, collection);
        }
    }
}
