using System.Collections.Generic;
using System.Linq;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;

namespace Mimerex.Tests.AdminJobs
{
    /// <summary>The rows a list screen's grid gives for a select callback with one column's filter.</summary>
    internal static class AdminGrid
    {
        public static List<IDictionary<string, object>> Rows(WebGrid grid, string column, string filter, Dictionary<string, string> additionalData = null)
        {
            return Select(grid, column, filter, additionalData).Records.ToList();
        }

        /// <summary>The grid's select callback with one column's filter, executed.</summary>
        public static SelectCallbackResponse Select(WebGrid grid, string column, string filter, Dictionary<string, string> additionalData = null)
        {
            var response = grid.GetSelCallRes(new CallbackModel
            {
                callback = CallbackModel.Callbacks.SELECT,
                viewId = grid.ActiveView.ViewId,
                viewName = grid.ActiveView.Name,
                filterActive = true,
                additionalData = additionalData ?? new Dictionary<string, string>(),
                fields = new List<CallbackModel.Field> { new CallbackModel.Field { id = column, filter = filter } }
            }, null);
            response.Execute();
            return response;
        }
    }
}
