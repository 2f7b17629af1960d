/*
 * Declares how section ids map to process ids, returned as plain integers.
 */
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.API.Common.Model.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD
{
    /// <summary>
    /// Only ids come back, so process details need a separate lookup.
    /// </summary>
    public interface IProcessesService
    {
        /// <summary>
        /// Gets processes by section ids
        /// </summary>
        IEnumerable<int> GetBySectionIds(IEnumerable<int> sectionIds);
    }
}
