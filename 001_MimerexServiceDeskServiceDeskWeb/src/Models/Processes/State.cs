/*
 * Finds the ticket states reachable from a given state through TicketStateRelation. The state
 * itself and removed states are excluded, and the rest are sorted by Order. The result is two
 * parallel strings, with names joined by ", " and ids joined by ",".
 */
using System.Data;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web.UI.WebControls;
using Dapper;

using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes
{
  public class State
  {
    public int id { get; set; }
    public string TicketState { get; set; }
    public int Order { get; set; }

    public bool IsAllowed { get; set; }

    public static (string, string) GetAllowedStates(int processId, int ticketStateId)
    {
      string TicketStates = "";
      string TicketStatesIds = "";
      string sql = @"
select TicketState, id
from TicketState
where id in (select EndTicketStateId from TicketStateRelation where BeginTicketStateId = @TicketStateId) and id <> @TicketStateId and Removed is null
order by [Order];";

      using (var scope = ConnectionScope.Get())
      {
        // Each row maps by position to a (name, id) tuple, so the id comes back as a string.
        var result = scope.Connection.Query<(string, string)>(sql, new { ProcessId = processId, TicketStateId = ticketStateId }, scope.Transaction).ToList();
        // With no rows, both strings stay empty. Rows (Open, 1) and (Closed, 4) give "Open,
        // Closed" and "1,4".
        if (result.Any())
        {
          TicketStates = string.Join(", ", result.Select(x => x.Item1));
          TicketStatesIds = string.Join(",", result.Select(x => x.Item2));
        }
      }

      return (TicketStates, TicketStatesIds);
    }
  }
}
