/*
 * Declares a single call that sets context info from a person id.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common
{
    public interface IUtilsRepository
    {
        void SetContextInfo(int personId);
    }
}
