/*
 * An ASP.NET bundle whose content is compiled from Sass and then minified as CSS. Imports resolve
 * from basePath, and either constructor may also take a CDN path.
 */
using LibSassHost.Helpers;
using LibSassHost;
using System.Web;
using System.Web.Hosting;
using System.Web.Optimization;
using System.Web.UI;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Color;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Sass
{
    public class CustomSassBundle : Bundle
    {
        public CustomSassBundle(string virtualPath, string basePath = "~/")
            : base(virtualPath, new IBundleTransform[] { new CustomSassTransform(basePath), new CssMinify() })
        {
        }

        public CustomSassBundle(string virtualPath, string cdnPath, string basePath = "~/")
            : base(virtualPath, cdnPath, new IBundleTransform[] { new CustomSassTransform(basePath), new CssMinify() })
        {
        }
    }
}
