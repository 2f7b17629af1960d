using System.Linq;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;

namespace Mimerex.Tests.AdminJobs
{
    /// <summary>
    /// A list screen's grid narrowed to the rows whose column matches a filter, as the grid's filter
    /// row sets its view, before its page renders (other tests' rows may fill the first page).
    /// </summary>
    internal static class ListFilter
    {
        public static void Set(WebGrid grid, string column, string filter)
        {
            grid.ActiveView.FilterActive = true;
            grid.ActiveView.Columns.First(c => c.Definition.Id == column).Filter = filter;
        }
    }
}
