using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.API.SD.Repository
{
    public interface ISearchLogRepository
    {
        void Create(SearchLog searchLog);
    }
}
