/*
 * Hands out one shared ITemporaryDocumentsStore: the first GetStore call creates a WebTempStore,
 * and every later call returns that same instance.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore
{
    public class DocumentsStore
    {
        static ITemporaryDocumentsStore _store;
        public static ITemporaryDocumentsStore GetStore()
        {
            if (_store == null)
            {
                _store = new WebTempStore();
            }
            return _store;
        }
    }
}
