/*
 * None is 0, the default, so an unset SortDirection field equals None.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid
{
    public enum SortDirection
    {
        Ascending = 1,
        Descending = 2,
        None = 0
    }
}
