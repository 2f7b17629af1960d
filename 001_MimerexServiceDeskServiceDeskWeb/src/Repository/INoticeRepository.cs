/*
 * Maps a notice id to the id of its object.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository
{
    public interface INoticeRepository
    {
        int GetNoticeObjectId(int noticeId);
    }
}
