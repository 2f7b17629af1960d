/*
 * Lists the selectable color themes, loads the custom theme for editing, and decides which theme
 * the current user sees. The constructor builds the three built-in themes and either adds the
 * saved custom theme as a fourth choice or, in edit mode, exposes it through CustomThemeEdit.
 * GetSelectedTheme weighs the user's own choice against the site default and the allow-change
 * flag, and GetClass turns the result into a CSS class name.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings
{
    using Mimerex.API.Common;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation;
    using System.Collections.Generic;
    using System.Web;

    public class ThemeColor
    {
        public List<ThemeColorItem> ColorThemes { get; set; }
        public CustomThemeEditItem CustomThemeEdit { get; set; }
        public ThemeColor(bool edit)
        {
            var customColorService = new CustomThemeService();
            // Without a saved custom theme an empty item is used, so the PrimaryColor check below
            // sees null.
            var customColor = customColorService.Get() ?? new CustomThemeEditItem();

            const string customTheme = "Custom";

            List<ThemeColorItem> colorThemes;
            colorThemes = new List<ThemeColorItem>
            {
                new ThemeColorItem { Id = 1, Name = @"Default" },
                new ThemeColorItem { Id = 2, Name = @"Red" },
                new ThemeColorItem { Id = 3, Name = @"Dark" }
            };

            // The custom theme is listed only outside edit mode and only when it has a primary
            // color.
            if (!string.IsNullOrEmpty(customColor.PrimaryColor) && !edit)
            {
                colorThemes.Add(new ThemeColorItem
                {
                    Id = 0,
                    Name = customTheme,
                    PrimaryColor = customColor.PrimaryColor
                });
            }
            this.ColorThemes = colorThemes;

            if (edit)
            {
                customColor.Id = 0;
                customColor.Name = customTheme;
                CustomThemeEdit = customColor;
            }
        }

        public static ThemeId GetSelectedTheme()
        {
            var selectedTheme = (ThemeColor.ThemeId)CurrentUserSettings.ThemeColor.Value;
            var customColorDoesNotExist = !CustomThemeExists();
            // The user's choice gives way to the site default when it is unset, when it names a
            // custom theme that no longer exists, or when theme changes are not allowed. For
            // example, a user choice of Red (2) with changes disallowed and a site default of 3
            // yields Dark.
            if (selectedTheme == ThemeId.Unset || (selectedTheme == ThemeId.Custom && customColorDoesNotExist)
                || !DbProperty.WebApp_AllowThemeChange)
            {
                // A site default of Custom (0) with no saved custom theme falls back to Default
                // (1).
                if (DbProperty.WebApp_DefaultThemeId == 0 && customColorDoesNotExist)
                {
                    selectedTheme = ThemeId.Default;
                }
                else
                {
                    selectedTheme = (ThemeId)DbProperty.WebApp_DefaultThemeId;
                }
            }
            return selectedTheme;
        }

        public static bool CustomThemeExists()
        {
            CustomThemeService customColorService = new CustomThemeService();
            return customColorService.Get() != null;
        }

        /// <summary>
        /// The ids match the list built in the constructor, and Unset (-1) is treated as having no
        /// choice of one's own.
        /// </summary>
        public enum ThemeId
        {
            Unset = -1,
            Custom = 0,
            Default = 1,
            Red = 2,
            Dark = 3
        }

        public static string GetClass()
        {
            switch (GetSelectedTheme())
            {
                case ThemeId.Custom:
                    return "custom-theme";
                case ThemeId.Red:
                    return "red-theme";
                case ThemeId.Dark:
                    return "dark-theme";
                // Default, Unset and any value outside the enum all map to default-theme.
                default:
                    return "default-theme";
            }
        }
    }

    public class ThemeColorItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string PrimaryColor { get; set; }
    }
}
