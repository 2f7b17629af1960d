/*
 * Holds the inputs for creating a new act: act kind, ticket, chosen state and bulk-action
 * settings; the constructors only copy arguments into properties.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class ActNewHelper
    {
        public ActNewHelper()
        {

        }

        public ActNewHelper(int actKindId, int ticketId)
        {
            SelectedActKindId = actKindId;
            TicketId = ticketId;
        }

        /// <summary>
        /// Defaults leave TicketId and SelectedStateId at 0, BulkAction false and TicketIds null,
        /// so callers pass only what applies.
        /// </summary>
        public ActNewHelper(int actKindId, int ticketId = 0, int selectedStateId = 0, bool bulkAction = false, string ticketIds = null)
        {
            SelectedActKindId = actKindId;
            TicketId = ticketId;
            SelectedStateId = selectedStateId;
            BulkAction = bulkAction;
            TicketIds = ticketIds;
        }

        public int TicketId { get; set; }
        public int SelectedStateId { get; set; }
        public int SelectedActKindId { get; set; }
        public bool BulkAction { get; set; }
        public string TicketIds { get; set; }
    }
}
