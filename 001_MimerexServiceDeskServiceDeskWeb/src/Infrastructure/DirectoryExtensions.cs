/*
 * Deletes a directory and all of its contents inside a started task, so failures come back through
 * the returned Task.
 */
using System.IO;
using System.Threading.Tasks;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public static class DirectoryExtensions
    {
        public static Task DeleteAsync(this DirectoryInfo di)
        {
            return Task.Factory.StartNew(() => di.Delete(true));
        }
    }
}
