namespace Mimerex.API.Common.Model.CustomApps.Requests
{
    /// <summary>
    /// The ticket commands offered for the ticket to the person.
    /// </summary>
    public class GetCustomTicketCommandsRequest
    {
        public int TicketId { get; set; }
        public int PersonId { get; set; }
    }
}
