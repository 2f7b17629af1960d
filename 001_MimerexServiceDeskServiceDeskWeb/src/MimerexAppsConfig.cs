using System.Web.Compilation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp
{
    public class MimerexAppsConfig
    {
        /// <summary>
        /// Custom apps' scripts are compiled (Mimerex.Apps.Compiler) against the assemblies loaded in the
        /// application: every assembly of bin/ is loaded at start, so a script can use any of them.
        /// </summary>
        public static void InitApps()
        {
            BuildManager.GetReferencedAssemblies();
        }
    }
}
