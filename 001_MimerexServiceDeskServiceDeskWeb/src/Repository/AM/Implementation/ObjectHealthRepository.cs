/*
 * Reads node health data through the shared ConnectionScope: one method loads every
 * TicketTypeNodeHealthImpact row, the other gets one node's health status. Each call opens its own
 * scope and runs on that scope's transaction.
 */
using System.Collections.Generic;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
	public class ObjectHealthRepository : IObjectHealthRepository
	{
		public IEnumerable<TicketTypeNodeHealthImpact> GetAllTicketTypeNodeHealthImpacts()
		{
			var sql = @"select * from TicketTypeNodeHealthImpact";

			using (var info = ConnectionScope.Get())
				return info.Connection.Query<TicketTypeNodeHealthImpact>(sql, transaction: info.Transaction);
		}

		public ObjectHealthModel GetObjectHealth(int objectId, int localeId)
		{
			// The left join keeps HealthId when no description exists for localeId, leaving
			// Description null. QueryFirstOrDefault returns null when the node has no vNodeHealth
			// row.
			var sql = @"select vnh.NodeHealthStatusId HealthId, nhsl.Description Description from vNodeHealth vnh
								left join NodeHealthStatusLoc nhsl on nhsl.NodeHealthStatusId = vnh.NodeHealthStatusId and nhsl.LocaleId = @localeId
								where vnh.NodeId = @objectId";

			using (var info = ConnectionScope.Get())
				return info.Connection.QueryFirstOrDefault<ObjectHealthModel>(sql, new { objectId, localeId }, info.Transaction);
		}
	}
}
