/*
 * Declares one lookup from a notice id to an object id.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM
{
    public interface INoticeService
    {
        int GetNoticeObjectId(int noticeId);
    }
}
