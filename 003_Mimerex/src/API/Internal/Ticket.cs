using System;
using Dapper;
using Mimerex.API.Setting;
using Mimerex.Context;

namespace Mimerex.API.Internal
{
    /// <summary>
    /// What the current person (ProviderSetting.ApplicationContextProvider) has seen of a ticket:
    /// a row of PersonTicketDisplay with EventsNotDisplayed = 0 marks the ticket as read by him; a
    /// missing row or 1 as unread.
    /// </summary>
    public static class Ticket
    {
        /// <summary>
        /// Marks the ticket as read and displayed now by the current person.
        /// </summary>
        public static void MarkAsRead(int ticketId)
        {
            int personId = CurrentPersonId();
            using (var scope = MimerexContext.GetConnectionScope())
            {
                var args = new { ticketId, personId, now = DateTime.UtcNow };
                int updated = scope.Connection.Execute(
                    "UPDATE PersonTicketDisplay SET LastDisplayed = @now, EventsNotDisplayed = 0 WHERE TicketId = @ticketId AND PersonId = @personId",
                    args, scope.Transaction);
                if (updated == 0)
                {
                    scope.Connection.Execute(
                        "INSERT INTO PersonTicketDisplay (PersonId, TicketId, LastDisplayed, EventsNotDisplayed) VALUES (@personId, @ticketId, @now, 0)",
                        args, scope.Transaction);
                }
            }
        }

        /// <summary>
        /// Marks the ticket as unread by the current person (it stays in his recently displayed
        /// tickets).
        /// </summary>
        public static void MarkAsUnread(int ticketId)
        {
            int personId = CurrentPersonId();
            using (var scope = MimerexContext.GetConnectionScope())
            {
                scope.Connection.Execute(
                    "UPDATE PersonTicketDisplay SET EventsNotDisplayed = 1 WHERE TicketId = @ticketId AND PersonId = @personId",
                    new { ticketId, personId }, scope.Transaction);
            }
        }

        private static int CurrentPersonId()
        {
            var provider = ProviderSetting.ApplicationContextProvider
                ?? throw new InvalidOperationException("ProviderSetting.ApplicationContextProvider is not set.");
            return provider.GetCurrentPersonId();
        }
    }
}
