/*
 * Declares one parameterless method that returns an ICompiler from Mimerex.Apps.
 */
using Mimerex.Apps;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Applications;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service
{
    public interface ICompilerProvider
    {
        ICompiler GetCompiler();
    }
}
