namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Tickets
{
    /// <summary>
    /// Levels of a ticket's priority by the order of the priority's value (tColumnValue.nOrder,
    /// read as PriorityOrder), lowest first.
    /// </summary>
    public enum Priority
    {
        LOW = 1,
        NORMAL = 2,
        HIGH = 3,
        VERY_HIGH = 4,
        CRITICAL = 5
    }
}
