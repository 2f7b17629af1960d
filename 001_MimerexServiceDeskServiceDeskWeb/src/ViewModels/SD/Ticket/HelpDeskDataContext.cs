namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.SD.Ticket
{
    /// <summary>
    /// Value sets of the help desk tables that the ticket tiles read.
    /// </summary>
    public static class HelpDeskDataContext
    {
        /// <summary>TicketAlertSeverity ids: the severity of a ticket's SLA alert.</summary>
        public enum HdTicketSeverity
        {
            htsHigh = 1,
            htsMedium = 2,
            htsLow = 3
        }
    }
}
