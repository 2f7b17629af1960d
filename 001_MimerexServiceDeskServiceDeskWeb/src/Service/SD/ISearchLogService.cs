using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD
{
    /// <summary>
    /// Writes one search log record.
    /// </summary>
    public interface ISearchLogService
    {
        /// <summary>
        /// Creates record in SearchLog table
        /// </summary>
        void Create(SearchLog searchLogModel);
    }
}
