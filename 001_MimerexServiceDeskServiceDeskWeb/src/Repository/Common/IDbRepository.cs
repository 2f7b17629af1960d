/*
 * Declares one parameterless read that returns a single tDb record.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common
{
    public interface IDbRepository
    {
        tDb Get();
    }
}
