/*
 * Declares a single operation that removes a database property by its integer id.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common
{
    public interface IDbPropertyRepository
    {
        void Remove(int id);
    }
}
