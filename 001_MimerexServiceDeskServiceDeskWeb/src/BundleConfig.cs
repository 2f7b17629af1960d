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
            // jQuery and bootstrap (npm: package.json copies them to Scripts/) before the site's own scripts.
            bundles.Add(new ScriptBundle("~/bundles/site").Include("~/Scripts/jQuery/jquery-3.7.0.js", "~/Scripts/bootstrap.js",
                "~/Scripts/site.js",
                // The commands of CommandGroup.7 and 8 (detail.js first: what the others share).
                "~/Scripts/detail.js", "~/Scripts/amIcons.js", "~/Scripts/linkTypes.js", "~/Scripts/printPreview.js", "~/Scripts/myAsset.js",
                "~/Scripts/relatedTicketRules.js", "~/Scripts/propertyDefinitions.js", "~/Scripts/documents.js", "~/Scripts/objectDetail.js",
                "~/Scripts/products.js", "~/Scripts/softwareLicenses.js", "~/Scripts/dataQueries.js", "~/Scripts/webhooks.js",
                "~/Scripts/sectionSlas.js"));
        }
    }
}
