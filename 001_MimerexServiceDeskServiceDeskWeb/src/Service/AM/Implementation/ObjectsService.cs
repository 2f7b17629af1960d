/*
 * Forwards object lookups to an IObjectsRepository. SuggestOrganizations also passes the current
 * person's AM admin status and id from PersonPrincipal.
 */
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation
{
    public class ObjectsService : IObjectsService
    {
        /// <summary>
        /// Public and created with the concrete repository, so callers can replace it.
        /// </summary>
        public IObjectsRepository objectsRepository = new ObjectsRepository();

        public IEnumerable<int> GetObjectsByClassIds(IEnumerable<int> classIds)
        {
            return objectsRepository.GetObjectsByClassIds(classIds);
        }

        public IEnumerable<RelationObjectViewModel> GetObjectsByName(string suggest)
        {
            return objectsRepository.GetObjectsByName(suggest);
        }

        public IEnumerable<dynamic> SuggestOrganizations(string sample, bool modifyRights)
        {
            // Admin status and person id are taken from the current principal, not from the
            // caller.
            return objectsRepository.SuggestOrganizations(sample, PersonPrincipal.CurrentPerson.IsAMAdmin(), modifyRights, PersonPrincipal.CurrentPersonId);
        }
    }
}
