/*
 * Forwards object lookups to an ObjectsRepository held in a public field: ids of objects in the
 * given classes, and view models for objects found by the suggest text. No argument checks are
 * made here.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Implementation
{
    public class ObjectsService : IObjectsService
    {
        public IObjectsRepository objectsRepository = new ObjectsRepository();

        public IEnumerable<int> GetObjectsByClassIds(IEnumerable<int> classIds) {
            return objectsRepository.GetObjectsByClassIds(classIds);
        }

        public IEnumerable<RelationObjectViewModel> GetObjectsByName(string suggest)
        {
            return objectsRepository.GetObjectsByName(suggest);
        }
    }
}
