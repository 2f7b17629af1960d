// Stand-in for System.Web.Optimization's bundles (package Microsoft.AspNet.Web.Optimization, not served
// here): a bundle names files; its response is their contents concatenated, then passed through its
// transforms in order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;

namespace System.Web.Optimization
{
    public interface IBundleTransform
    {
        void Process(BundleContext context, BundleResponse response);
    }

    public class BundleContext
    {
        public BundleContext(HttpContextBase context, BundleCollection collection, string bundleVirtualPath)
        {
            HttpContext = context;
            BundleCollection = collection;
            BundleVirtualPath = bundleVirtualPath;
        }

        public HttpContextBase HttpContext { get; private set; }
        public BundleCollection BundleCollection { get; private set; }
        public string BundleVirtualPath { get; private set; }
    }

    /// <summary>One file of a bundle: the path it was included by and the file behind it.</summary>
    public class BundleFile
    {
        public BundleFile(string includedVirtualPath, VirtualFile virtualFile)
        {
            IncludedVirtualPath = includedVirtualPath;
            VirtualFile = virtualFile;
        }

        public string IncludedVirtualPath { get; private set; }
        public VirtualFile VirtualFile { get; private set; }
    }

    public class BundleResponse
    {
        public string Content { get; set; }
        public string ContentType { get; set; }
        public IEnumerable<BundleFile> Files { get; set; }
    }

    public class Bundle
    {
        private readonly List<string> includes = new List<string>();

        public Bundle(string virtualPath) : this(virtualPath, null, new IBundleTransform[0])
        {
        }

        public Bundle(string virtualPath, params IBundleTransform[] transforms) : this(virtualPath, null, transforms)
        {
        }

        public Bundle(string virtualPath, string cdnPath, params IBundleTransform[] transforms)
        {
            Path = virtualPath;
            CdnPath = cdnPath;
            Transforms = new List<IBundleTransform>(transforms ?? new IBundleTransform[0]);
        }

        public string Path { get; private set; }
        public string CdnPath { get; set; }
        public IList<IBundleTransform> Transforms { get; private set; }

        /// <summary>Text put between two files when they are concatenated.</summary>
        protected virtual string Separator => "\n";

        public virtual Bundle Include(params string[] virtualPaths)
        {
            includes.AddRange(virtualPaths);
            return this;
        }

        /// <summary>The files the bundle names that exist, in the order they were included.</summary>
        public IEnumerable<BundleFile> EnumerateFiles(BundleContext context)
        {
            var provider = HostingEnvironment.VirtualPathProvider;
            foreach (var path in includes)
            {
                if (provider != null && provider.FileExists(path))
                    yield return new BundleFile(path, provider.GetFile(path));
            }
        }

        public virtual BundleResponse GenerateBundleResponse(BundleContext context)
        {
            var files = EnumerateFiles(context).ToList();
            var response = new BundleResponse
            {
                Files = files,
                ContentType = files.Count > 0 && files.All(f => f.IncludedVirtualPath.EndsWith(".css", StringComparison.OrdinalIgnoreCase)) ? "text/css" : "text/javascript",
                Content = string.Join(Separator, files.Select(f =>
                {
                    using (var reader = new StreamReader(f.VirtualFile.Open()))
                        return reader.ReadToEnd();
                })),
            };
            foreach (var transform in Transforms)
                transform.Process(context, response);
            return response;
        }
    }

    public class ScriptBundle : Bundle
    {
        public ScriptBundle(string virtualPath) : base(virtualPath)
        {
        }

        public ScriptBundle(string virtualPath, string cdnPath) : base(virtualPath, cdnPath)
        {
        }

        protected override string Separator => ";\n";
    }

    public class StyleBundle : Bundle
    {
        public StyleBundle(string virtualPath) : base(virtualPath, new CssMinify())
        {
        }

        public StyleBundle(string virtualPath, string cdnPath) : base(virtualPath, cdnPath, new CssMinify())
        {
        }
    }

    /// <summary>Removes CSS comments and needless white space.</summary>
    public class CssMinify : IBundleTransform
    {
        public virtual void Process(BundleContext context, BundleResponse response)
        {
            string css = response.Content ?? string.Empty;
            css = Regex.Replace(css, @"/\*.*?\*/", string.Empty, RegexOptions.Singleline);
            css = Regex.Replace(css, @"\s+", " ");
            css = Regex.Replace(css, @"\s*([{};,>])\s*", "$1");
            response.Content = css.Trim();
            response.ContentType = "text/css";
        }
    }
}
