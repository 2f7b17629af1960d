/*
 * Collects small enums shared across the app: application ids, column modes, ticket list filters,
 * menus, notifications and more; some give explicit values, others count from zero.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public enum AppIds
    {
        Admin = 0,
        AM = 1,
        SD = 2
    }

    /// <summary>
    /// Readonly shares View's value, so a switch cannot have case labels for both, and
    /// Enum.ToString may return either name.
    /// </summary>
    public enum ColumnControlMode
    {
        View,
        Edit,
        /// <summary>
        /// Values are shown and never written: the same as View.
        /// </summary>
        Readonly = View
    }

    /// <summary>
    /// Implicit values: All is 0 and therefore the default.
    /// </summary>
    public enum FillTicketList
    {
        All,
        OnlyNotRemoved,
        OnlyRemoved
    }

    public enum MenuType
    {
        Personal = 0,
        Main = 1,
        Sd = 2,
        Admin = 3
    }

    /// <summary>
    /// Values run 0 to 9 in declaration order; moving a member changes its number.
    /// </summary>
    public enum NotificationKind
    {
        NotifySolverOnHdTicketCreated,
        NotifySolverOnNewMessageReceived,
        NotifySolverOnHdTicketPassed,
        NotifySolverOnHdTicketOpen,
        NotifySolverOnHdTicketHdSectionChanged,
        NotifySolverOnHdTicketReturnedToOperators,
        NotifyUserOnHdTicketCreated,
        NotifyUserOnHdTicketDeadlineChanged,
        NotifyUserOnHdTicketResolved,
        NotifyUserOnHdTicketSolverOpen
    }

    /// <summary>
    /// Starts at 1, so a default value of zero matches no member.
    /// </summary>
    public enum SolverAssignMode
    {
        NoSolver = 1,
        Assign = 2
    }

    public enum SuggestionRowType
    {
        FindNext = 1,
        GroupName = 2,
        NoResults = 3,
        Result = 4,
        Expand = 5
    }

    /// <summary>
    /// All is 3; the first three count from zero.
    /// </summary>
    public enum TicketsListTypes
    {
        TicketsIndex,
        Communication,
        RequesterTickets,
        /// <summary>
        /// All tickets, not one person's.
        /// </summary>
        All
    }

    /// <summary>
    /// Objects and PropertyValue share 6 and 7 with the search tiles, so comparing with Objects
    /// also matches ObjectSearch.
    /// </summary>
    public enum TileType
    {
        News = 1,
        Section = 2,
        Knowledge = 3,
        Ticket = 4,
        Assets = 5,
        ObjectSearch = 6,
        ObjectPropertySearch = 7,
        /// <summary>
        /// Suggestion rows of the object search: objects by name, objects by property value.
        /// </summary>
        Objects = ObjectSearch,
        PropertyValue = ObjectPropertySearch,
    }
}
