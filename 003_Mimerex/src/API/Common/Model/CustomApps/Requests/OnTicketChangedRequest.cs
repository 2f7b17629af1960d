namespace Mimerex.API.Common.Model.CustomApps.Requests
{
    /// <summary>
    /// Tells the custom applications that the person changed the ticket; Properties lists the changed properties, comma separated.
    /// </summary>
    public class OnTicketChangedRequest
    {
        public int TicketId { get; set; }
        public int PersonId { get; set; }
        public string Properties { get; set; }
    }
}
