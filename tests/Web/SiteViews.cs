using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Mvc;
using System.Web.Mvc.Razor;
using System.Web.Razor;
using System.Web.WebPages;
using System.Xml.Linq;
using Microsoft.CSharp;

namespace Mimerex.Tests.Web
{
    /// <summary>
    /// The site's views for the tests. MVC's RazorViewEngine finds them as in the site (its locations,
    /// _ViewStart, layouts, partials, the grid's cell views by name); only the compilation, which ASP.NET's
    /// BuildManager does in a hosted site, is done here as Mono's BuildManager does it: the Razor host of
    /// Views/Web.config (MvcWebPageRazorHost, its page base type and namespaces), Mono's C# compiler, the
    /// assemblies of Mono's web.config and of the site's bin/. All views are compiled in one batch.
    /// </summary>
    public sealed class SiteViews : RazorViewEngine, IVirtualPathFactory
    {
        public static readonly string WebRoot = FindWebRoot();

        private static readonly object CompileLock = new object();
        private static Dictionary<string, Type> types;

        private static string FindWebRoot()
        {
            for (string dir = AppDomain.CurrentDomain.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
            {
                string root = Path.Combine(dir, "001_MimerexServiceDeskServiceDeskWeb", "src");
                if (Directory.Exists(root)) return root;
            }
            throw new DirectoryNotFoundException("The site's web root was not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }

        public SiteViews()
        {
            ViewLocationCache = DefaultViewLocationCache.Null;
        }

        private static string MapPath(string virtualPath)
        {
            return Path.Combine(WebRoot, virtualPath.TrimStart('~', '/').Replace('/', Path.DirectorySeparatorChar));
        }

        private static string VirtualPath(string file)
        {
            return "~/" + file.Substring(WebRoot.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
        }

        protected override bool FileExists(ControllerContext controllerContext, string virtualPath)
        {
            return Exists(virtualPath);
        }

        public bool Exists(string virtualPath)
        {
            return File.Exists(MapPath(virtualPath));
        }

        public object CreateInstance(string virtualPath)
        {
            return Activator.CreateInstance(CompiledType(virtualPath));
        }

        protected override IView CreatePartialView(ControllerContext controllerContext, string partialPath)
        {
            return new View(this, partialPath, null, false);
        }

        protected override IView CreateView(ControllerContext controllerContext, string viewPath, string masterPath)
        {
            return new View(this, viewPath, masterPath, true);
        }

        /// <summary>The compiled page of a view (all views are compiled at the first call).</summary>
        public static Type CompiledType(string virtualPath)
        {
            lock (CompileLock)
            {
                if (types == null)
                {
                    CompilerResults results = CompileAll(out Dictionary<string, string> classes);
                    if (results.Errors.HasErrors)
                        throw new InvalidOperationException("The views don't compile: " + Errors(results));
                    types = classes.ToDictionary(c => c.Key, c => results.CompiledAssembly.GetType(c.Value, true), StringComparer.OrdinalIgnoreCase);
                }
                return types[VirtualPath(MapPath(virtualPath))];
            }
        }

        public static string Errors(CompilerResults results)
        {
            return string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning)
                .Select(e => e.FileName + "(" + e.Line + "): " + e.ErrorNumber + " " + e.ErrorText));
        }

        /// <summary>Every .cshtml under Views/ compiled into one assembly; classes gives each view's class.</summary>
        public static CompilerResults CompileAll(out Dictionary<string, string> classes)
        {
            IEnumerable<string> namespaces = XDocument.Load(Path.Combine(WebRoot, "Views", "Web.config"))
                .Descendants("namespaces").Elements("add").Select(e => (string)e.Attribute("namespace")).ToList();
            var units = new List<CodeCompileUnit>();
            classes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in Directory.GetFiles(Path.Combine(WebRoot, "Views"), "*.cshtml", SearchOption.AllDirectories))
            {
                var host = new MvcWebPageRazorHost(VirtualPath(file), file);
                foreach (string ns in namespaces)
                    host.NamespaceImports.Add(ns);
                using (var reader = new StreamReader(file))
                {
                    GeneratorResults generated = new RazorTemplateEngine(host).GenerateCode(reader, null, null, file);
                    if (!generated.Success)
                        throw new InvalidOperationException(file + ": " + string.Join("; ", generated.ParserErrors.Select(e => e.Location + " " + e.Message)));
                    units.Add(generated.GeneratedCode);
                }
                classes[VirtualPath(file)] = host.DefaultNamespace + "." + host.DefaultClassName;
            }

            var parameters = new CompilerParameters { GenerateInMemory = false, WarningLevel = 4, CompilerOptions = "/nowarn:0169" };
            foreach (string name in new[] { "Microsoft.CSharp", "System", "System.Configuration", "System.Web", "System.Data", "System.Xml",
                "System.Drawing", "System.Runtime.Serialization", "System.Core", "System.Web.Extensions", "System.Xml.Linq",
                "System.ComponentModel.DataAnnotations", "System.Web.ApplicationServices", "System.Web.Abstractions", "System.Web.Routing" })
                parameters.ReferencedAssemblies.Add(name + ".dll");
            foreach (string dll in Directory.GetFiles(Path.Combine(WebRoot, "bin"), "*.dll"))
            {
                try { AssemblyName.GetAssemblyName(dll); } catch (BadImageFormatException) { continue; }
                parameters.ReferencedAssemblies.Add(dll);
            }
            return new CSharpCodeProvider().CompileAssemblyFromDom(parameters, units.ToArray());
        }

        /// <summary>A Razor view as MVC's RazorView renders it, with the page compiled here.</summary>
        private sealed class View : IView
        {
            private readonly SiteViews engine;
            private readonly string path, layout;
            private readonly bool runViewStart;

            public View(SiteViews engine, string path, string layout, bool runViewStart)
            {
                this.engine = engine;
                this.path = path;
                this.layout = layout;
                this.runViewStart = runViewStart;
            }

            public void Render(ViewContext viewContext, TextWriter writer)
            {
                // A partial that the code renders with a context of its own over HttpContext.Current (PortraitModel.GetHtml,
                // a tile's Html) sees the request as the site's host gives it, as a controller's does.
                if (!(viewContext.HttpContext is WebRequest.LocalContext) && System.Web.HttpContext.Current != null)
                {
                    viewContext.HttpContext = new WebRequest.LocalContext(System.Web.HttpContext.Current);
                    viewContext.RequestContext = new System.Web.Routing.RequestContext(viewContext.HttpContext, viewContext.RouteData);
                }
                var page = (WebViewPage)engine.CreateInstance(path);
                if (layout != null)
                    typeof(WebViewPage).GetProperty("OverridenLayoutPath", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(page, layout);
                page.VirtualPath = path;
                page.ViewContext = viewContext;
                page.ViewData = viewContext.ViewData;
                page.InitHelpers();
                page.VirtualPathFactory = engine;
                WebPageRenderingBase startPage = runViewStart ? StartPage.GetStartPage(page, "_ViewStart", engine.FileExtensions) : null;
                page.ExecutePageHierarchy(new WebPageContext(viewContext.HttpContext, null, null), writer, startPage);
            }
        }
    }
}
