/*
 * Declares two reads of shared views: every view as SharedViewExtended, and a list of integer ids
 * for one person id.
 */
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Implementation
{
    public interface IGridRepository
    {
        List<SharedViewExtended> GetAllSharedViews();
        List<int> GetAllSharedViewsForUser(int personId);
    }
}
