using System;
using System.IO;
using System.Web.Hosting;
using LibSassHost;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Sass
{
    /// <summary>
    /// Files for the Sass compiler: those of the web root, and two that are made here: "_system-variables.scss"
    /// holds the system variables (CustomSassImport.SystemVariables: paths and theme colours) and "_custom.scss"
    /// the custom theme's styles (custom.scss under the CustomThemePath setting, empty when there is none).
    /// </summary>
    public class CustomFileManager : IFileManager
    {
        private const string SystemVariablesFileName = "_system-variables.scss";
        private const string CustomStylesFileName = "_custom.scss";

        public static CustomFileManager Instance { get; } = new CustomFileManager();

        private CustomFileManager()
        {
        }

        public string GetCurrentDirectory()
        {
            return HostingEnvironment.MapPath("~/") ?? Directory.GetCurrentDirectory();
        }

        public bool FileExists(string path)
        {
            return IsMadeFile(path) || File.Exists(path);
        }

        public string ReadFile(string path)
        {
            string name = Path.GetFileName(path);
            if (string.Equals(name, SystemVariablesFileName, StringComparison.OrdinalIgnoreCase))
            {
                return CustomSassImport.SystemVariables;
            }
            if (string.Equals(name, CustomStylesFileName, StringComparison.OrdinalIgnoreCase))
            {
                string customStyles = CustomSassImport.CustomStylesPath;
                return string.IsNullOrEmpty(customStyles) ? string.Empty : File.ReadAllText(customStyles);
            }
            return File.ReadAllText(path);
        }

        private static bool IsMadeFile(string path)
        {
            string name = Path.GetFileName(path);
            return string.Equals(name, SystemVariablesFileName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, CustomStylesFileName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
