/*
 * Log updates per kind id: removing its references and setting its removed date.
 */
using Mimerex.API.Common.Model.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface ILogRepository
    {
        void RemoveReferenceForKind(int kindId);
        void SetRemovedDateForKind(int kindId);
    }
}
