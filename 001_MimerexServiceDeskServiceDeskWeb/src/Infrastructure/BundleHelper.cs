/*
 * Adds a CKEditor 5 plugin's main script and its translation scripts to a bundle, using a fixed
 * folder layout under ~/Scripts/ckeditor5/plugins.
 */
using System.Collections.Generic;
using System.Web.Optimization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public static class BundleHelper
    {
        public static Bundle IncludeCKEPlugin(this Bundle bundle, string plugin)
        {
            var languages = new List<string>()
            {
                "cs",
                "en-gb",
                "de",
                "pl",
                "hu",
            };

            // For plugin "x" this includes ckeditor5-x/build/x.js, then one translations file per
            // listed language; the same bundle is returned so calls can chain.
            bundle.Include("~/Scripts/ckeditor5/plugins/ckeditor5-" + plugin + "/build/" + plugin + ".js");
            foreach (var language in languages)
            {
                bundle.Include("~/Scripts/ckeditor5/plugins/ckeditor5-" + plugin + "/build/translations/" + language + ".js");
            }

            return bundle;
        }
    }
}
