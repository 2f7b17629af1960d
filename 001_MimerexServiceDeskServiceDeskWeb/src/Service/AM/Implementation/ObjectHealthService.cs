/*
 * Returns health data for asset objects and the ticket-type impact settings behind it. The impact
 * list is passed straight from the repository. The per-object health call checks its ids and
 * module activation before it reads anything.
 */
using System;
using System.Collections.Generic;
using Mimerex.API.Common.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation
{
    public class ObjectHealthService: IObjectHealthService
    {
        public IObjectHealthRepository objectHealthRepository = new ObjectHealthRepository();


        public IEnumerable<TicketTypeNodeHealthImpact> GetAllTicketTypeNodeHealthImpacts()
        {
            return objectHealthRepository.GetAllTicketTypeNodeHealthImpacts();
        }

        public ObjectHealthModel GetObjectHealth(int objectId, int localeId)
        {
            if (objectId <= 0)
                throw new ArgumentOutOfRangeException("Parameter objectId must be greater than 0");
            if (localeId <= 0)
                throw new ArgumentOutOfRangeException("Parameter localeId must be greater than 0");

            // The id checks run first, so objectId 0 throws even when the modules are off. With
            // valid ids, null is returned unless both configuration management and service desk
            // are activated.
            if (ActivationHelper.IsConfigurationManagementActivated && ActivationHelper.IsSdActivated)
                return objectHealthRepository.GetObjectHealth(objectId, localeId);
            return null;
        }
    }
}
