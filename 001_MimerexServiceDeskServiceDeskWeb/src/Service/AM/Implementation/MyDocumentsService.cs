/*
 * Guards two lookups for the current user's documents area. Each method rejects an id of 0 or
 * below with ArgumentOutOfRangeException before it asks the repository. Valid ids are passed
 * through unchanged.
 */
using System;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation
{
    public class MyDocumentsService : IMyDocumentsService
    {
        public IMyDocumentsRepository myDocumentsRepository = new MyDocumentsRepository();

        public string GetLocalizedHeading(int localeId)
        {
            if (localeId <= 0)
                throw new ArgumentOutOfRangeException("Parameter localeId must be greater than 0");

            return myDocumentsRepository.GetLocalizedHeading(localeId);
        }

        /// <summary>
        /// Same guard as GetLocalizedHeading: userNodeId 0 throws, 1 reaches the repository.
        /// </summary>
        public int GetUserProtocolsCount(int userNodeId)
        {
            if (userNodeId <= 0)
                throw new ArgumentOutOfRangeException("Parameter userNodeId must be greater than 0");

            return myDocumentsRepository.GetUserProtocolsCount(userNodeId);
        }
    }
}
