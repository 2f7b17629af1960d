/*
 * Extends Razor view compilation so that views can reference types from an extra assembly. When
 * ControllerFactory.GetCustomAssembly returns one, it is added as a reference before the standard
 * Razor code generation runs; a null result leaves compilation unchanged.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings;
using System.Reflection;
using System.Web;
using System.Web.Compilation;
using System.Web.WebPages.Razor;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public class CustomRazorBuildProvider : RazorBuildProvider
    {
        public override void GenerateCode(AssemblyBuilder assemblyBuilder)
        {
            //Insert domain assembly to collection of referenced ASSEMBLIES - only for multi tenant purpose 
            Assembly customAssembly = Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom.ControllerFactory.GetCustomAssembly();
            if (customAssembly != null)
            {
                assemblyBuilder.AddAssemblyReference(customAssembly);
            }

            base.GenerateCode(assemblyBuilder);
        }
    }
}
