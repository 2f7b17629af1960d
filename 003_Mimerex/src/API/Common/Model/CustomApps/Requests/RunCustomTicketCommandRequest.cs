namespace Mimerex.API.Common.Model.CustomApps.Requests
{
    /// <summary>
    /// Runs a ticket command on the ticket for the person.
    /// </summary>
    public class RunCustomTicketCommandRequest
    {
        public int CommandId { get; set; }
        public int PersonId { get; set; }
        public int TicketId { get; set; }
    }
}
