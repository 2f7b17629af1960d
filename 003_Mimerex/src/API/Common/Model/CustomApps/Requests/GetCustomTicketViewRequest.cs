namespace Mimerex.API.Common.Model.CustomApps.Requests
{
    /// <summary>
    /// The custom views of the ticket for the person.
    /// </summary>
    public class GetCustomTicketViewRequest
    {
        public int TicketId { get; set; }
        public int PersonId { get; set; }
    }
}
