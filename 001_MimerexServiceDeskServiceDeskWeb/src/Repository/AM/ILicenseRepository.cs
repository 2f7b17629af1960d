/*
 * Contract for license-history data access: name-based suggestions and logging of document links.
 */
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface ILicenseRepository
    {
        IEnumerable<dynamic> SuggestLicense(string sample);

        void LogDocumentLink(int id, int logKindId, string documentName, int personId);
    }
}
