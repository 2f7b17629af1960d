/*
 * Thin service that passes person lookups by node id and person asset counts straight through to
 * the person repository, with no checks or caching of its own.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation
{
    public class PersonService : IPersonService
    {
        /// <summary>
        /// Public field created inline, so it can be replaced after construction.
        /// </summary>
        public IPersonRepository personRepository = new PersonRepository();

        public tPerson GetByNodeId(int nodeId)
        {
            return personRepository.GetByNodeId(nodeId);
        }

        public int GetPersonAssetCount(int userNodeId, int personId)
        {
            return personRepository.GetPersonAssetCount(userNodeId, personId);
        }
    }
}
