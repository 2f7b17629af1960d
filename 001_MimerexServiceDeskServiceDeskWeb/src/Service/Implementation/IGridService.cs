/*
 * Declares the same two shared view reads as IGridRepository, with identical signatures: all
 * SharedViewExtended items, and a list of integer ids for one person id.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Helpers;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Implementation;
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Enums;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Implementation
{
    public interface IGridService
    {
        List<SharedViewExtended> GetAllSharedViews();
        List<int> GetAllSharedViewsForUser(int personId);
    }
}
