/*
 * Generates two client-side assets on each request: the current UI culture's localized strings as
 * a JavaScript object, and a CSS block that overrides the primary-color variables when a custom
 * theme is stored.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Collections;
using System.Linq;
using System.Web.Mvc;
using Newtonsoft.Json;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    /// <summary>
    /// Responses are cached in the browser for the longest duration an int allows, so later changes
    /// to resources or the stored theme are not fetched again from the same URL.
    /// </summary>
    [OutputCache(Duration = int.MaxValue, Location = System.Web.UI.OutputCacheLocation.Client)]
    public class CultureController : Controller
    {
        /// <summary>
        /// Creates resources for current language as JavaScript file
        /// </summary>
        /// <returns>JavaScript file with localized constants</returns>
        public ActionResult Language()
        {
            // Passing tryParents true lets a culture without its own resources fall back to a
            // parent culture's set.
            var resourceSet = Localization.ResourceManager.GetResourceSet(System.Globalization.CultureInfo.CurrentUICulture, false, true);
            var resources = resourceSet.Cast<DictionaryEntry>().ToDictionary(entry => entry.Key.ToString(), entry => entry.Value.ToString());
            var localizationJson = JsonConvert.SerializeObject(resources);
            // For a Czech UI culture this yields "window.Localization = {...}; window.Culture =
            // 'cs';", using only the two-letter ISO code.
            var script = string.Format("window.Localization = {0}; window.Culture = '{1}';", localizationJson, System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);

            return JavaScript(script);
        }
        
        /// <summary>
        /// Generates and returns CSS content for custom theme if one is set.
        /// </summary>
        public ActionResult DynamicTheme()
        {
            var service = new CustomThemeService();
            var themeSetup = service.Get();

            Response.ContentType = "text/css";

            // Doubled braces are literal CSS braces inside the interpolated string. With no stored
            // theme the body is empty, so nothing is overridden.
            var content = themeSetup != null ? $@"
html.custom-theme {{
    --primary-color-dark-3: {themeSetup.DarkColor3};
    --primary-color-dark-2: {themeSetup.DarkColor2};
    --primary-color-dark-1: {themeSetup.DarkColor1};
    --primary-color: {themeSetup.PrimaryColor};
    --primary-color-light-1: {themeSetup.LightColor1};
    --primary-color-light-2: {themeSetup.LightColor2};
    --primary-color-light-3: {themeSetup.LightColor3};
}}" : "";

            return Content(content, "text/css");
        }
    }
}
