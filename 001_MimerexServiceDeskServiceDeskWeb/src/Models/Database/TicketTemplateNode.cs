/*
 * Maps the links between a ticket template and a node, with static helpers that list, add and
 * remove links through ConnectionScope. Create inserts a link only when that pair is not already
 * stored. DeleteNodes removes several links in one statement.
 */
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
	[Table("dbo.TicketTemplateNode")]
	public class TicketTemplateNode
	{
		public static IEnumerable<TicketTemplateNode> GetListByTicketTemplateId(int ticketTemplateId)
		{
			using (var ts = ConnectionScope.Get())
			{
				// Dapper's Query buffers results by default, so all rows are read before the scope
				// is disposed.
				return ts.Connection.Query<TicketTemplateNode>(
						"SELECT * FROM TicketTemplateNode WHERE TicketTemplateId = @ticketTemplateId",
						new { ticketTemplateId },
						ts.Transaction
					);
			}
		}

		/// <summary>
		/// Create link between Ticket template and Node
		/// </summary>
		/// <returns>true if the link was stored, false if the link already exist</returns>
		public static bool Create(int ticketTemplateId, int nodeId)
		{
			bool result;
			using (var ts = ConnectionScope.Get())
			{
				// The NOT EXISTS guard makes the insert affect 0 rows when the pair already
				// exists, and that becomes false. Calling Create twice with 5 and 9 returns true,
				// then false.
				string sql = @"INSERT INTO TicketTemplateNode (TicketTemplateId, NodeId)
											SELECT @ticketTemplateId, @nodeId
											WHERE NOT EXISTS(SELECT 1 FROM TicketTemplateNode WHERE TicketTemplateId = @ticketTemplateId AND NodeId = @nodeId)";
				var parameters = new { ticketTemplateId, nodeId };

				result = ts.Connection.Execute(sql, parameters, ts.Transaction) > 0;
			}

			return result;
		}

		public static void DeleteNodes(int ticketTemplateId, IEnumerable<int> nodeIds)
		{
			using (var ts = ConnectionScope.Get())
			{
				// Dapper expands IN @nodeIds into a list of parameters, one for each id in the
				// collection.
				string sql = @"DELETE FROM TicketTemplateNode
                               WHERE TicketTemplateId = @ticketTemplateId AND NodeId IN @nodeIds";
				var parameters = new { ticketTemplateId, nodeIds };

				ts.Connection.Execute(sql, parameters, ts.Transaction);
			}
		}

		
		[Key]
		public virtual int id { get; set; }
		
		public virtual int NodeId { get; set; }
		
		public virtual int TicketTemplateId { get; set; }
	}
}
