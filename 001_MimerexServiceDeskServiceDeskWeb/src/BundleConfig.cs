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
                // The commands' functions, by area (part 1 of the script library).
                "~/Scripts/users.js", "~/Scripts/rights.js", "~/Scripts/slas.js", "~/Scripts/processes.js", "~/Scripts/openingHours.js",
                "~/Scripts/receivedMessageRules.js", "~/Scripts/tickets.js", "~/Scripts/knowledge.js", "~/Scripts/news.js",
                "~/Scripts/swProfiles.js", "~/Scripts/assetCheck.js", "~/Scripts/objects.js"));
        }
    }
}
