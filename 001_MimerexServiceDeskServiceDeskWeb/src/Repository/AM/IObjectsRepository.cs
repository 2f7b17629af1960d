/*
 * Finds object ids by class ids and relation models by name, and suggests organizations filtered
 * by rights, modify and person id.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface IObjectsRepository
    {
        IEnumerable<int> GetObjectsByClassIds(IEnumerable<int> classIds);
        IEnumerable<RelationObjectViewModel> GetObjectsByName(string suggest);
        IEnumerable<object> SuggestOrganizations(string sample, bool rights, bool modify, int personId);
    }
}
