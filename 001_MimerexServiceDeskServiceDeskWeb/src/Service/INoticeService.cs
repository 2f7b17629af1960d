/*
 * Declares one lookup from a notice id to an integer object id.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service
{
    public interface INoticeService
    {
        int GetNoticeObjectId(int noticeId);
    }
}
