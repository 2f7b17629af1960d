/*
 * Thin service over the license repository that passes suggestions through and turns a removed
 * flag into a log kind with the current person.
 */
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation
{
    public class LicenseService : ILicenseService
    {
        /// <summary>
        /// Public and assignable, so another ILicenseRepository can replace the default.
        /// </summary>
        public ILicenseRepository licenseRepository = new LicenseRepository();

        public IEnumerable<dynamic> SuggestLicense(string sample)
        {
            return licenseRepository.SuggestLicense(sample);
        }

        public void LogDocumentLink(int id, bool removed, string documentName)
        {
            // Kind 11 is used unless removed is true, which gives 12.
            var logkind = 11;
            if (removed)
            {
                logkind = 12;
            }
            licenseRepository.LogDocumentLink(id, logkind, documentName, PersonPrincipal.CurrentPersonId);
        }
    }
}
