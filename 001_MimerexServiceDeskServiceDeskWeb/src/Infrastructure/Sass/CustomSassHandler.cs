/*
 * An HTTP handler that compiles a requested Sass file on each request and writes the result as
 * CSS. Imports resolve from the application root.
 */
using LibSassHost;
using LibSassHost.Helpers;
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.Script.Serialization;
using System.Web.UI;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Color;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Sass
{
    public class CustomSassHandler : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            // The request path is mapped to a physical file, which must exist, or ReadAllText
            // throws outside the catch.
            string path = context.Server.MapPath(context.Request.AppRelativeCurrentExecutionFilePath);
            FileInfo fileInfo = new FileInfo(path);

            CompilationResult result = null;
            try
            {
                string source = File.ReadAllText(path);
                var options = new CompilationOptions
                {
                    IncludePaths = new[] { context.Server.MapPath("~/") }
                };

                result = SassCompiler.Compile(source, path, options: options);
            }
            catch (SassCompilationException sce)
            {
                var errordetails = SassErrorHelpers.GenerateErrorDetails(sce, false);
                context.AddError(new InvalidSassSyntaxException(errordetails));
            }

            // Partials whose names start with an underscore get no output. Other .scss files are
            // served as text/css, with an empty body when compilation failed.
            if (!fileInfo.Name.StartsWith("_") &&
                string.Equals(fileInfo.Extension, ".scss", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.ContentType = "text/css";
                if (result != null)
                    context.Response.Write(result.CompiledContent);
            }
            else if (fileInfo.Name.EndsWith(".css", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(fileInfo.Extension, ".map", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.Write(result.CompiledContent);
            }
        }

        public bool IsReusable
        {
            // Reusable because the handler keeps no state between requests.
            get { return true; }
        }
    }
}
