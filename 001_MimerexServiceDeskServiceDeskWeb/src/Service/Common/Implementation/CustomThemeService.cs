/*
 * Reads, saves and deletes a custom color theme stored as name/value rows, with a cached copy held
 * under one cache key for 10 minutes. Get reads through that cache and falls back to GetTheme,
 * which maps the rows onto a CustomThemeEditItem. Writes and deletes clear both that cache entry
 * and the CustomTheme cache parameter, so the next read reloads from the repository.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation
{
    public class CustomThemeService : ICustomThemeService
    {
        /// <summary>
        /// Public field created inline, so it can be swapped after construction.
        /// </summary>
        public ICustomThemeRepository customThemeRepository = new CustomThemeRepository();

        private string CustomTheme_CacheId = "CustomTheme";

        public void Delete()
        {
            customThemeRepository.Delete();
            Infrastructure.CacheParams.CustomTheme.InvalidateCache();

            //update DB
            API.Common.DbProperty.WebApp_DefaultThemeId = 1; // TAG - Default_Theme
            // Dropping the cached copy makes the next Get rebuild from the now-empty repository
            // and return null.
            API.Utils.CacheUtil.RemoveItem(CustomTheme_CacheId); // TAG - SETTINGS_THEME_CACHE

            // Also removes the stored ThemeColor profile value.
            API.Common.ProfileValue.Delete("ThemeColor", null, null, 0);
        }

        public CustomThemeEditItem Get()
        {
            var result = API.Utils.CacheUtil.GetOrCreateCachedItem(CustomTheme_CacheId, GetTheme, 10);

            // A missing or empty PrimaryColor counts as no custom theme. With no rows at all
            // GetTheme returns an empty item, so Get returns null rather than a half-filled item.
            if (string.IsNullOrEmpty(result.PrimaryColor)) return null;

            return result;
        }

        private CustomThemeEditItem GetTheme()
        {
            var result = new CustomThemeEditItem();

            var CustomThemes = customThemeRepository.Get();
            if (CustomThemes.Any())
            {
                // A name with no row leaves its color null. If several rows share a name, the
                // first one found wins.
                result.PrimaryColor = CustomThemes.FirstOrDefault(x => x.Name == "PrimaryColor")?.Value;
                result.DarkColor1 = CustomThemes.FirstOrDefault(x => x.Name == "DarkColor1")?.Value;
                result.DarkColor2 = CustomThemes.FirstOrDefault(x => x.Name == "DarkColor2")?.Value;
                result.DarkColor3 = CustomThemes.FirstOrDefault(x => x.Name == "DarkColor3")?.Value;
                result.LightColor1 = CustomThemes.FirstOrDefault(x => x.Name == "LightColor1")?.Value;
                result.LightColor2 = CustomThemes.FirstOrDefault(x => x.Name == "LightColor2")?.Value;
                result.LightColor3 = CustomThemes.FirstOrDefault(x => x.Name == "LightColor3")?.Value;
            }

            return result;
        }

        public void UpdateOrCreate(CustomThemeEditItem model)
        {
            Infrastructure.CacheParams.CustomTheme.InvalidateCache();

            // Get chooses between insert and update: null (no saved PrimaryColor) inserts,
            // anything else updates. It may answer from the cached copy.
            if (this.Get() == null)
                customThemeRepository.Insert(model);
            else
                customThemeRepository.Update(model);

            // Clears the cached copy so the next Get reads the values just saved.
            API.Utils.CacheUtil.RemoveItem(CustomTheme_CacheId);
        }
    }
}
