/*
 * Looks up the object linked to a notice, rejecting non-positive notice ids before calling the
 * notice repository.
 */
using System;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation
{
    public class NoticeService : INoticeService
    {
        public INoticeRepository noticeRepository = new NoticeRepository();

        /// <summary>
        /// Ids of zero or less throw ArgumentOutOfRangeException without reaching the repository.
        /// </summary>
        public int GetNoticeObjectId(int noticeId)
        {
            if (noticeId <= 0)
            {
                throw new ArgumentOutOfRangeException("Parameter noticeId must be greater than 0");
            }

            return this.noticeRepository.GetNoticeObjectId(noticeId);
        }
    }
}
