/*
 * Builds the Sass variable declarations shared by the stylesheets: two path variables, the colors
 * of three color schemas and two background colors. The list is built once, when the type is first
 * used, and SystemVariables renders it as one declaration per line. CustomStylesPath finds an
 * optional custom.scss under a theme folder named in the configuration. AppVirtualPath and
 * CustomThemePath also come from the configuration.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Color;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Sass
{
    public class CustomSassImport
    {
        private static readonly string CustomThemeFileName = "custom.scss";

        public static readonly string MimerexSystemAccentColorDark3 = "#054065";
        public static readonly string MimerexSystemAccentColorDark2 = "#07578a";
        public static readonly string MimerexSystemAccentColorDark1 = "#0868a3";
        public static readonly string MimerexSystemAccentColor = "#0a73b6";
        public static readonly string MimerexSystemAccentColorLight1 = "#a6cfe9";
        public static readonly string MimerexSystemAccentColorLight2 = "#cee5f3";
        public static readonly string MimerexSystemAccentColorLight3 = "#f2f8fc";

        /// <summary>
        /// These background colors are emitted as unquoted Sass variables under their own names.
        /// </summary>
        public static readonly string MimerexSystemDarkModeBackgroundColor = "#1F1F1F";
        public static readonly string MimerexSystemBackgroundColor = "#ffffff";

        /// <summary>
        /// The configuration is read only once, when the type is initialized, so later changes to
        /// CustomAppVirtualPath do not change the variables until the application restarts.
        /// </summary>
        private static SassVariableCollection systemVariables = GetAllSassVariables();

        private class SassVariable
        {
            public SassVariable(string name, string value, bool quotes = true)
            {
                Name = name;
                Value = value;
                Quotes = quotes;
            }

            public bool Quotes { get; set; }
            public string Name { get; set; }
            public string Value { get; set; }

            /// <summary>
            /// A quoted variable renders as a string literal and an unquoted one as a raw value.
            /// For example, ("wa-path", "/sd", true) gives $wa-path:'/sd';.
            /// </summary>
            public string ToSassString()
            {
                return "$" + Name + ":" + (Quotes ? "'" + Value + "';" : Value + ";");
            }
        }

        private class SassVariableCollection : List<SassVariable>
        {
            /// <summary>
            /// Joins the declarations with newlines, in the order they were added.
            /// </summary>
            public override string ToString()
            {
                return string.Join("\n", this.Select(sassVariable => sassVariable.ToSassString()));
            }
        }

        private static SassVariableCollection GetAllSassVariables()
        {
            // The path variables come first. With an application at "/" they become
            // $content-path:'/Content'; and $wa-path:'';.
            var allVariables = new SassVariableCollection()
            {
                new SassVariable("content-path", AppVirtualPath + "/Content", true),
                new SassVariable("wa-path", AppVirtualPath, true)
            };

            // The default and dark schemas contribute 18 variables each and the red schema 7. With
            // the paths and backgrounds, that makes 47 declarations.
            allVariables.AddRange(GetSassVariables(new DefaultColorSchema(), true));
            allVariables.AddRange(GetSassVariables(new RedColorSchema()));
            allVariables.AddRange(GetSassVariables(new DarkColorSchema(), true));

            allVariables.Add(new SassVariable("MimerexSystemBackgroundColor", MimerexSystemBackgroundColor, false));
            allVariables.Add(new SassVariable("MimerexSystemDarkModeBackgroundColor", MimerexSystemDarkModeBackgroundColor, false));

            return allVariables;
        }

        /// <summary>
        /// Every name starts with the schema's SchemaPrefix, so the schemas do not collide. The
        /// seven primary accent shades are always produced. loadWhole adds seven secondary shades
        /// plus green, red and two yellow accents, 11 more in all.
        /// </summary>
        private static SassVariableCollection GetSassVariables(ColorSchema schema, bool loadWhole = false)
        {
            var variables = new SassVariableCollection()
            {
                new SassVariable(schema.SchemaPrefix + "PrimaryAccentColorDark3",schema.MimerexSystemPrimaryAccentColorDark3, false),
                new SassVariable(schema.SchemaPrefix + "PrimaryAccentColorDark2", schema.MimerexSystemPrimaryAccentColorDark2, false),
                new SassVariable(schema.SchemaPrefix + "PrimaryAccentColorDark1", schema.MimerexSystemPrimaryAccentColorDark1, false),
                new SassVariable(schema.SchemaPrefix + "PrimaryAccentColor", schema.MimerexSystemPrimaryAccentColor, false),
                new SassVariable(schema.SchemaPrefix + "PrimaryAccentColorLight1", schema.MimerexSystemPrimaryAccentColorLight1, false),
                new SassVariable(schema.SchemaPrefix + "PrimaryAccentColorLight2", schema.MimerexSystemPrimaryAccentColorLight2, false),
                new SassVariable(schema.SchemaPrefix + "PrimaryAccentColorLight3", schema.MimerexSystemPrimaryAccentColorLight3, false)
            };

            if (loadWhole)
            {
                var additionalVariables = new SassVariableCollection()
                {
                    new SassVariable(schema.SchemaPrefix + "SecondaryAccentColorDark3",schema.MimerexSystemSecondaryAccentColorDark3, false),
                    new SassVariable(schema.SchemaPrefix + "SecondaryAccentColorDark2", schema.MimerexSystemSecondaryAccentColorDark2, false),
                    new SassVariable(schema.SchemaPrefix + "SecondaryAccentColorDark1", schema.MimerexSystemSecondaryAccentColorDark1, false),
                    new SassVariable(schema.SchemaPrefix + "SecondaryAccentColor", schema.MimerexSystemSecondaryAccentColor, false),
                    new SassVariable(schema.SchemaPrefix + "SecondaryAccentColorLight1", schema.MimerexSystemSecondaryAccentColorLight1, false),
                    new SassVariable(schema.SchemaPrefix + "SecondaryAccentColorLight2", schema.MimerexSystemSecondaryAccentColorLight2, false),
                    new SassVariable(schema.SchemaPrefix + "SecondaryAccentColorLight3", schema.MimerexSystemSecondaryAccentColorLight3, false),
                    new SassVariable(schema.SchemaPrefix + "GreenAccentColor", schema.MimerexSystemGreenAccentColor, false),
                    new SassVariable(schema.SchemaPrefix + "RedAccentColor", schema.MimerexSystemRedAccentColor, false),
                    new SassVariable(schema.SchemaPrefix + "YellowAccentColorLight", schema.MimerexSystemYellowAccentColorLight, false),
                    new SassVariable(schema.SchemaPrefix + "YellowAccentColorDark", schema.MimerexSystemYellowAccentColorDark, false)
                };

                variables.AddRange(additionalVariables);
            }

            return variables;
        }

        public static string SystemVariables
        {
            get { return systemVariables.ToString(); }
        }

        /// <summary>
        /// Returns the physical path of custom.scss when CustomThemePath is configured and the file
        /// exists, and an empty string otherwise. Requires HttpContext.Current.
        /// </summary>
        public static string CustomStylesPath
        {
            get
            {
                if (!string.IsNullOrEmpty(CustomThemePath))
                {
                    // The configured path must be one that ToAbsolute accepts, such as
                    // "~/Themes/Blue", which becomes "~/Themes/Blue/custom.scss" before mapping.
                    string customThemeFilePath = VirtualPathUtility.ToAbsolute(CustomThemeFilePath);
                    string customThemeSystemFilePath = HttpContext.Current.Server.MapPath(customThemeFilePath);
                    if (File.Exists(customThemeSystemFilePath))
                    {
                        return customThemeSystemFilePath;
                    }
                }

                return string.Empty;
            }
        }

        private static string CustomThemeFilePath
        {
            get
            {
                return CustomThemePath + "/" + CustomThemeFileName;
            }
        }

        private static string CustomThemePath
        {
            get
            {
                return ConfigurationManager.AppSettings["CustomThemePath"];
            }
        }

        private static string AppVirtualPath
        {
            get
            {
                // The configured value wins over the hosting path, and empty is the last fallback.
                // One trailing slash is removed, so "/sd/" becomes "/sd" and "/" becomes "".
                var virtPath = ConfigurationManager.AppSettings["CustomAppVirtualPath"] ?? HostingEnvironment.ApplicationVirtualPath ?? string.Empty;
                if (virtPath.EndsWith("/"))
                {
                    return virtPath.Substring(0, virtPath.Length - 1);
                }

                return virtPath;
            }
        }
    }
}
