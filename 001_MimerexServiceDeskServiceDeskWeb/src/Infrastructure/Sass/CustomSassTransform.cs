/*
 * A bundle transform that compiles each non-partial Sass file in the bundle, resolving imports
 * from the bundle's base path, and joins the results in file order as a single CSS response.
 */
using LibSassHost;
using LibSassHost.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using System.Web.Optimization;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Sass
{
    public class CustomSassTransform : IBundleTransform
    {
        private readonly string _basePath;

        public CustomSassTransform(string basePath)
        {
            _basePath = basePath;
        }

        public void Process(BundleContext context, BundleResponse response)
        {
            IEnumerable<CompilationResult> results = null;

            var root = context.HttpContext.Server.MapPath(_basePath);

            // The query is lazy, so no file is read or compiled until string.Join consumes it.
            results = response.Files
                    .Where(file => file.VirtualFile.Name != null && !file.VirtualFile.Name.StartsWith("_"))
                    .Select(bundleFile => context.HttpContext.Server.MapPath(bundleFile.IncludedVirtualPath))
                    .Select(filename =>
                    {
                        try
                        {
                            // FileManager is a static setting on SassCompiler, so assigning it
                            // here affects all later compilations in the process, not only this
                            // bundle's.
                            SassCompiler.FileManager = CustomFileManager.Instance;
                            string source = File.ReadAllText(filename);
                            var options = new CompilationOptions
                            {
                                IncludePaths = new[] { root }
                            };

                            return SassCompiler.Compile(source, filename, options: options);
                        }
                        catch (SassCompilationException sce)
                        {
                            var errordetails = SassErrorHelpers.GenerateErrorDetails(sce, false);
                            var sb = string.Join("", new[] { errordetails });
                            context.HttpContext.AddError(new InvalidSassSyntaxException(sb));
                            return new CompilationResult();
                        }
                    });

            // string.Join treats a null CompiledContent as empty, so a failed file adds nothing to
            // the output.
            response.Content = string.Join("", results.Select(result => result.CompiledContent));
            response.ContentType = "text/css";
        }
    }
}
