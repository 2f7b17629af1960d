/*
 * Spaced values: New is 1, Resolved 1000, Closed 2000, and the two unusual states 4000 and 5000.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes
{
    public enum TicketStateOrder
    {
        New = 1,
        Resolved = 1000,
        Closed = 2000, 
        Unusual = 4000,
        UnusualSystem = 5000
    }
}
