// Stand-in for System.Web.Optimization's bundle table, module and renderers (package
// Microsoft.AspNet.Web.Optimization, not served here). A request for a bundle's path is answered by
// BundleHandler with the bundle's response; BundleModule is registered before the application starts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

[assembly: PreApplicationStartMethod(typeof(System.Web.Optimization.PreApplicationStartCode), "Start")]

namespace System.Web.Optimization
{
    public static class PreApplicationStartCode
    {
        public static void Start()
        {
            HttpApplication.RegisterModule(typeof(BundleModule));
        }
    }

    public class BundleCollection : IEnumerable<Bundle>
    {
        private readonly List<Bundle> bundles = new List<Bundle>();

        public void Add(Bundle bundle)
        {
            bundles.RemoveAll(b => string.Equals(b.Path, bundle.Path, StringComparison.OrdinalIgnoreCase));
            bundles.Add(bundle);
        }

        /// <summary>The bundle registered under an app-relative ("~/...") or absolute path, or null.</summary>
        public Bundle GetBundleFor(string bundleVirtualPath)
        {
            if (string.IsNullOrEmpty(bundleVirtualPath)) return null;
            string path = VirtualPathUtility.ToAppRelative(bundleVirtualPath);
            return bundles.FirstOrDefault(b => string.Equals(b.Path, path, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator<Bundle> GetEnumerator() => bundles.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class BundleTable
    {
        private static readonly BundleCollection bundles = new BundleCollection();

        public static BundleCollection Bundles => bundles;
    }

    /// <summary>Hands a request for a registered bundle path to BundleHandler.</summary>
    public class BundleModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.PostResolveRequestCache += (sender, e) =>
            {
                var context = ((HttpApplication)sender).Context;
                var bundle = BundleTable.Bundles.GetBundleFor(context.Request.AppRelativeCurrentExecutionFilePath);
                if (bundle != null)
                    context.RemapHandler(new BundleHandler(bundle));
            };
        }

        public void Dispose()
        {
        }
    }

    public class BundleHandler : IHttpHandler
    {
        private readonly Bundle bundle;

        public BundleHandler(Bundle bundle)
        {
            this.bundle = bundle;
        }

        public bool IsReusable => false;

        public void ProcessRequest(HttpContext context)
        {
            var response = bundle.GenerateBundleResponse(new BundleContext(new HttpContextWrapper(context), BundleTable.Bundles, bundle.Path));
            context.Response.ContentType = response.ContentType;
            context.Response.Write(response.Content);
        }
    }

    /// <summary>One tag for each path: a bundle's path (answered by BundleHandler) or a plain file's.</summary>
    internal static class TagRenderer
    {
        public static IHtmlString Render(string tagFormat, string[] paths)
        {
            var html = new StringBuilder();
            foreach (var path in paths)
                html.AppendFormat(tagFormat, HttpUtility.HtmlAttributeEncode(Url(path))).Append(Environment.NewLine);
            return new HtmlString(html.ToString());
        }

        private static string Url(string path)
        {
            return path.StartsWith("~") ? VirtualPathUtility.ToAbsolute(path) : path;
        }
    }

    public static class Styles
    {
        public static IHtmlString Render(params string[] paths)
        {
            return TagRenderer.Render("<link href=\"{0}\" rel=\"stylesheet\"/>", paths);
        }
    }

    public static class Scripts
    {
        public static IHtmlString Render(params string[] paths)
        {
            return TagRenderer.Render("<script src=\"{0}\"></script>", paths);
        }
    }
}
