/*
 * Declares reads of shared grid views: a list of SharedViewExtended records, or the ids of the
 * shared views for one person.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common
{
    public interface IGridRepository
    {
        List<SharedViewExtended> GetAllSharedViews();

        List<int> GetAllSharedViewsForUser(int personId);
    }
}
