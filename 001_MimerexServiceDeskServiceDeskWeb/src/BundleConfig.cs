using System.Web.Optimization;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Sass;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp
{
    public class BundleConfig
    {
        /// <summary>
        /// The site's style sheet (Sass, compiled with the system colour variables) and its script; the
        /// layout renders them with Styles.Render("~/Content/css") and Scripts.Render("~/bundles/site").
        /// </summary>
        public static void RegisterBundles(BundleCollection bundles)
        {
            bundles.Add(new CustomSassBundle("~/Content/css").Include("~/Content/site.scss"));
            bundles.Add(new ScriptBundle("~/bundles/site").Include("~/Scripts/site.js"));
        }
    }
}
