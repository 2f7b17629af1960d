/*
 * Reads a notice's lintNodeId by notice id on the current ConnectionScope.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Implementation
{
    public class NoticeRepository : INoticeRepository
    {
        /// <summary>
        /// Returns 0 when no notice has that id, so a missing notice cannot be told apart from a
        /// stored node id of 0.
        /// </summary>
        public int GetNoticeObjectId(int noticeId)
        {
            const string sql = @"
					select lintNodeId from tblNotice where intNoticeId = @noticeId";
            using (var scope = ConnectionScope.Get())
                return scope.Connection.QueryFirstOrDefault<int>(sql, new { noticeId }, scope.Transaction);
        }
    }
}
