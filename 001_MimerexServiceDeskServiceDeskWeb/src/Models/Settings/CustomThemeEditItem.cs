/*
 * Holds one custom accent color as the inherited Id, Name and PrimaryColor, plus three darker and
 * three lighter shades, and can build an instance prefilled from the built-in color schema.
 */
using System.ComponentModel.DataAnnotations;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings
{
    public class CustomThemeEditItem : ThemeColorItem
    {
        public string DarkColor1 { get; set; }
        public string DarkColor2 { get; set; }
        public string DarkColor3 { get; set; }
        public string LightColor1 { get; set; }
        public string LightColor2 { get; set; }
        public string LightColor3 { get; set; }

        /// <summary>
        /// Copies all seven accent values (three dark shades, the primary and three light shades)
        /// from a new DefaultColorSchema; Id stays 0 and Name stays null.
        /// </summary>
        public static CustomThemeEditItem LoadDefault()
        {
            var model = new CustomThemeEditItem();
            var defaultColors = new Infrastructure.Color.DefaultColorSchema();
            model.DarkColor1 = defaultColors.MimerexSystemPrimaryAccentColorDark1;
            model.DarkColor2 = defaultColors.MimerexSystemPrimaryAccentColorDark2;
            model.DarkColor3 = defaultColors.MimerexSystemPrimaryAccentColorDark3;
            model.PrimaryColor = defaultColors.MimerexSystemPrimaryAccentColor;
            model.LightColor1 = defaultColors.MimerexSystemPrimaryAccentColorLight1;
            model.LightColor2 = defaultColors.MimerexSystemPrimaryAccentColorLight2;
            model.LightColor3 = defaultColors.MimerexSystemPrimaryAccentColorLight3;
            return model;
        }
    }
}
