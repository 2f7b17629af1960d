
/*
 * Declares one operation: removing a property record identified by id.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common
{
    public interface IDbPropertyService
    {
        /// <summary>
        /// Removes property
        /// </summary>
        void Remove(int id);
    }
}
