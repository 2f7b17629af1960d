using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Mimerex.Hd
{
    /// <summary>A state of a ticket's process in which its SLA time stands still.</summary>
    public class SlaPausingState
    {
        public int StateId { get; set; }
        public string StateName { get; set; }
    }

    /// <summary>Why a ticket's deadline may still move.</summary>
    public static class Deadline
    {
        /// <summary>
        /// The states of the ticket's process that pause its SLA, with their names in the language
        /// localeId (their own names where they have no translation).
        /// </summary>
        public static IEnumerable<SlaPausingState> GetSlaPausingStates(int ticketId, int localeId, SqlConnection connection, SqlTransaction transaction)
        {
            return connection.Query<SlaPausingState>(@"
SELECT TS.id AS StateId, ISNULL(TSL.TicketState, TS.TicketState) AS StateName
FROM tHdTicket T
    JOIN tHdSection S ON S.iHdSectionId = T.liHdTicketHdSectionId
    JOIN TicketState TS ON TS.TicketTypeId = S.TicketTypeId
    LEFT JOIN TicketStateLoc TSL ON TSL.TicketStateId = TS.id AND TSL.LocaleId = @localeId
WHERE T.iHdTicketId = @ticketId AND TS.PauseSla = 1 AND TS.Removed IS NULL
ORDER BY TS.[Order], TS.id", new { ticketId, localeId }, transaction).ToList();
        }

        /// <summary>
        /// The list of situations in which the deadline moves: the ticket passes through one of
        /// the pausing states (their names, joined by commas).
        /// </summary>
        public static string GetDeadlineCanVaryReason(int ticketId, IEnumerable<SlaPausingState> pausingStates, SqlConnection connection, SqlTransaction transaction)
        {
            var names = (pausingStates ?? Enumerable.Empty<SlaPausingState>()).Select(s => s.StateName).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
            return string.Join(", ", names);
        }
    }
}
