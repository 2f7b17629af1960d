/*
 * Looks up the object id that belongs to a notice id.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface INoticeRepository
    {
        int GetNoticeObjectId(int noticeId);
    }
}
