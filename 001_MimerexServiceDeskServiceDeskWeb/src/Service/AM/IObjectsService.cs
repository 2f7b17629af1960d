/*
 * Declares object lookups: object ids for given class ids, relation view models matching name
 * text, and organization suggestions.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM
{
    public interface IObjectsService
    {
        /// <summary>
        /// Gets objects by class ids
        /// </summary>
        IEnumerable<int> GetObjectsByClassIds(IEnumerable<int> classIds);

        IEnumerable<RelationObjectViewModel> GetObjectsByName(string suggest);

        /// <summary>
        /// Returns untyped objects, so callers cannot rely on a fixed result shape.
        /// </summary>
        IEnumerable<object> SuggestOrganizations(string sample, bool modifyRights);
    }
}
