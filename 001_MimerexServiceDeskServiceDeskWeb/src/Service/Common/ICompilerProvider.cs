/*
 * Supplies an ICompiler through its one method, GetCompiler.
 */
using System.Web;
using Mimerex.Apps;
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common
{
    public interface ICompilerProvider
    {
        ICompiler GetCompiler();
    }
}
