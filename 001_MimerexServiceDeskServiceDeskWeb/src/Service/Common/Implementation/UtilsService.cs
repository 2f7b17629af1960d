/*
 * Sets database context info for a person, using the signed-in person's id when no id is given.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation
{
    public class UtilsService : IUtilsService
    {
        public UtilsRepository utilsRepository = new UtilsRepository();

        public void SetContextInfo(int? personId = null)
        {
            // A person id of null falls back to PersonPrincipal.CurrentPersonId, so passing 5 sets
            // context for person 5 and passing nothing sets it for the current user.
            utilsRepository.SetContextInfo(personId ?? PersonPrincipal.CurrentPersonId);
        }
    }
}
