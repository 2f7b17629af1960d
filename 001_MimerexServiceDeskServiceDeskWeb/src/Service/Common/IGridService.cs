using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common
{
    /// <summary>
    /// Shared grid views; GetAllSharedViewsForUser returns only ids, not the views.
    /// </summary>
    public interface IGridService
    {
        /// <summary>
        /// Gets all shared views
        /// </summary>
        List<SharedViewExtended> GetAllSharedViews();

        /// <summary>
        /// Gets all shared views for specified user
        /// </summary>
        List<int> GetAllSharedViewsForUser(int personId);
    }
}
