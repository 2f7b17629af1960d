/*
 * Finds object ids by class ids and relation-object view models by a suggestion string.
 */
using Mimerex.API.Common.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Dapper;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository
{
    public interface IObjectsRepository
    {
        IEnumerable<int> GetObjectsByClassIds(IEnumerable<int> classIds);

        IEnumerable<RelationObjectViewModel> GetObjectsByName(string suggest);
    }
}
