/*
 * Declares tOpeningHours lookup by id or by search text, and a cache update for one opening-hours
 * id.
 */
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD
{
    public interface IOpeningHoursRepository
    {
        void UpdateCache(int openingHoursId);

        IEnumerable<tOpeningHours> FindOpeningHours(string searchQuery);

        tOpeningHours GetById(int openingHoursId);
    }
}
