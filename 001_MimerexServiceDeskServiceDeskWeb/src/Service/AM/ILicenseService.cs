/*
 * Contract for license suggestions and for logging that a document was linked or removed.
 */
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM
{
    public interface ILicenseService
    {
        IEnumerable<dynamic> SuggestLicense(string sample);
        void LogDocumentLink(int id, bool removed, string documentName);
    }
}
