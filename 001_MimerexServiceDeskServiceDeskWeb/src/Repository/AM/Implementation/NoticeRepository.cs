/*
 * Looks up the node id that a notice points to, reading tblNotice inside a ConnectionScope.
 */
using System.Linq;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using Dapper;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    public class NoticeRepository : INoticeRepository
    {
        public int GetNoticeObjectId(int noticeId)
        {
			string sql =
					@"
					select lintNodeId from tblNotice where intNoticeId = @noticeId";

			using (ScopeInfo scope = ConnectionScope.Get())
			{
				// QueryFirstOrDefault<int> returns 0 when the notice does not exist, so callers
				// get 0 rather than null for a missing notice.
				return scope.Connection.QueryFirstOrDefault<int>(sql, new { noticeId }, scope.Transaction);
			}
        }
    }
}
