namespace Mimerex.API.Common.Model.CustomApps
{
    /// <summary>
    /// The kinds of business objects that custom applications add commands and tabs to.
    /// </summary>
    public enum Entity
    {
        None = 0,
        Ticket = 1,
        /// <summary>The ticket, named by its table.</summary>
        tHdTicket = Ticket,
        Object = 2,
    }
}
